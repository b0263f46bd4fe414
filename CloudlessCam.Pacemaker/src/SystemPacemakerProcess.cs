using System.Diagnostics;

namespace CloudlessCam.Pacemaker;

internal sealed class SystemPacemakerProcess : IPacemakerProcess
{
    private readonly Process _process;

    public SystemPacemakerProcess(Process process)
    {
        _process = process;
    }

    public int Id => _process.Id;

    public DateTime StartTime => _process.StartTime;

    public bool HasExited => _process.HasExited;

    public int ExitCode => _process.ExitCode;

    public void BeginOutputReadLine(Action<string> onLine)
    {
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                onLine(e.Data);
            }
        };
        _process.BeginOutputReadLine();
    }

    public void BeginErrorReadLine(Action<string> onLine)
    {
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                onLine(e.Data);
            }
        };
        _process.BeginErrorReadLine();
    }

    public void Dispose()
    {
        _process.Dispose();
    }
}
