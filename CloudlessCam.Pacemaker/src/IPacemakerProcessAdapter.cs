using System.Diagnostics;

namespace CloudlessCam.Pacemaker;

internal interface IPacemakerProcessAdapter
{
    IPacemakerProcess[] GetProcessesByName(string processName);

    IPacemakerProcess Start(ProcessStartInfo startInfo);
}
