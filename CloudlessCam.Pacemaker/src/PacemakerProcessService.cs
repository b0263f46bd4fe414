using System.Diagnostics;
using System.Globalization;

namespace CloudlessCam.Pacemaker;

internal sealed class PacemakerProcessService : IPacemakerProcessService
{
    private readonly IPacemakerProcessAdapter _processAdapter;

    public PacemakerProcessService()
        : this(new SystemPacemakerProcessAdapter())
    {
    }

    internal PacemakerProcessService(IPacemakerProcessAdapter processAdapter)
    {
        _processAdapter = processAdapter ?? throw new ArgumentNullException(nameof(processAdapter));
    }

    public bool IsProcessRunning(string processName)
    {
        var processes = _processAdapter.GetProcessesByName(processName);
        try
        {
            return processes.Any(process => !process.HasExited);
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public bool RestartProcess(PacemakerConfiguration config)
    {
        var executablePath = config.GetExecutablePath();
        if (!File.Exists(executablePath))
        {
            Logging.Error($"Executable not found: {executablePath}");
            return false;
        }

        var redirectOutput = config.IsChildProcessOutputRedirectionEnabled;
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
            RedirectStandardOutput = redirectOutput,
            RedirectStandardError = redirectOutput
        };

        IPacemakerProcess? process = null;
        try
        {
            process = _processAdapter.Start(startInfo);

            if (redirectOutput)
            {
                var name = config.TargetExecutableName;
                process.BeginOutputReadLine(line => Logging.Info($"[{name} stdout] {line}"));
                process.BeginErrorReadLine(line => Logging.Warning($"[{name} stderr] {line}"));
            }

            var startTime = process.StartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Logging.Info($"Started {config.TargetExecutableName} with Id {process.Id.ToString(CultureInfo.InvariantCulture)} at {startTime}");

            if (process.HasExited)
            {
                Logging.Error($"{config.TargetExecutableName} exited right after start with exit code {process.ExitCode.ToString(CultureInfo.InvariantCulture)}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Logging.Debug(ex);
            Logging.Error($"Failed to start {executablePath}: {ex.Message}");
            return false;
        }
        finally
        {
            if (!redirectOutput)
            {
                process?.Dispose();
            }
        }
    }
}
