using System.Diagnostics;

namespace CloudlessCam.Pacemaker;

internal sealed class SystemPacemakerProcessAdapter : IPacemakerProcessAdapter
{
    public IPacemakerProcess[] GetProcessesByName(string processName)
    {
        return Process.GetProcessesByName(processName)
            .Select(process => (IPacemakerProcess)new SystemPacemakerProcess(process))
            .ToArray();
    }

    public IPacemakerProcess Start(ProcessStartInfo startInfo)
    {
        return new SystemPacemakerProcess(Process.Start(startInfo)!);
    }
}
