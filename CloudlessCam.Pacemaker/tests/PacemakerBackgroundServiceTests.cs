using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace CloudlessCam.Pacemaker.Tests;

public sealed class PacemakerBackgroundServiceTests : IDisposable
{
    private static readonly string StandInPath = Path.Combine(AppContext.BaseDirectory, "stubs", "CloudlessCamCLI");

    private readonly string _executablePath = new PacemakerConfiguration().GetExecutablePath();

    private readonly List<int> _startedProcessIds = new();

    [Fact]
    public async Task ResuscitatesCliAfterWaitingTimeAndLogsItsOutput()
    {
        File.Copy(StandInPath, _executablePath, true);

        var log = await MonitorAsync(checks: 1, waitingMinutes: 0, redirectOutput: true, awaitedText: "stand-in writes to standard error");

        Assert.Single(_startedProcessIds);
        Assert.Contains("Successfully resuscitated CloudlessCamCLI", log);
        Assert.Contains($"CloudlessCamCLI stand-in started with pid {_startedProcessIds[0].ToString()}", log);
        Assert.Contains("CloudlessCamCLI stand-in writes to standard error", log);
    }

    [Fact]
    public async Task DoesNotResuscitateBeforeWaitingTimeOrWhileCliRuns()
    {
        File.Copy(StandInPath, _executablePath, true);

        var log = await MonitorAsync(checks: 1, waitingMinutes: 1);
        Assert.Contains("Waiting for CloudlessCamCLI", log);
        Assert.DoesNotContain("Resuscitating", log);

        StartStandIn(_executablePath);
        log = await MonitorAsync(checks: 1, waitingMinutes: 0);
        Assert.Contains("Process CloudlessCamCLI detected as running", log);
        Assert.DoesNotContain("Resuscitating", log);
    }

    [Fact]
    public async Task MissingExecutableLogsFailureAndMonitoringGoesOn()
    {
        File.Delete(_executablePath);

        var log = await MonitorAsync(checks: 2, waitingMinutes: 0);

        Assert.Equal(2, Regex.Matches(log, "Failed to resuscitate CloudlessCamCLI").Count);
        Assert.Contains("Pacemaker Background Service stopped", log);
    }

    [Fact]
    public async Task RunningGuiSkipsResuscitation()
    {
        File.Copy(StandInPath, _executablePath, true);
        var guiPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "CloudlessCamGUI");
        File.Copy(StandInPath, guiPath);
        StartStandIn(guiPath);

        var log = await MonitorAsync(checks: 1, waitingMinutes: 0);

        Assert.Contains("CloudlessCamGUI is running - skipping CLI daemon resuscitation", log);
        Assert.DoesNotContain("Resuscitating", log);
        Directory.Delete(Path.GetDirectoryName(guiPath)!, true);
    }

    public void Dispose()
    {
        foreach (var id in _startedProcessIds)
        {
            try
            {
                Process.GetProcessById(id).Kill(true);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        File.Delete(_executablePath);
    }

    private void StartStandIn(string path)
    {
        using var process = Process.Start(new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _startedProcessIds.Add(process.Id);
    }

    private async Task<string> MonitorAsync(int checks, int waitingMinutes, bool redirectOutput = false, string awaitedText = "Pacemaker Background Service stopped")
    {
        await Logging.FlushAsync();
        var offset = new FileInfo(Logging.LogFilePath).Length;
        var config = new PacemakerConfiguration
        {
            WaitingTimeUntilResuscitationMinutes = waitingMinutes,
            IsChildProcessOutputRedirectionEnabled = redirectOutput
        };
        using var stopping = new CancellationTokenSource();

        await new PacemakerBackgroundService(config, null, new CountingDelayProvider(checks, stopping)).ExecuteAsync(stopping.Token);

        var log = string.Empty;
        for (var attempt = 0; attempt < 50 && !log.Contains(awaitedText); attempt++)
        {
            await Logging.FlushAsync();
            using var stream = new FileStream(Logging.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = offset;
            log = await new StreamReader(stream).ReadToEndAsync();
        }

        foreach (Match match in Regex.Matches(log, @"Started CloudlessCamCLI with Id (\d+)"))
        {
            _startedProcessIds.Add(int.Parse(match.Groups[1].Value));
        }

        return log;
    }

    private sealed class CountingDelayProvider(int checks, CancellationTokenSource stopping) : IPacemakerDelayProvider
    {
        private int _remainingChecks = checks;

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            if (--_remainingChecks == 0)
            {
                stopping.Cancel();
            }

            return Task.Delay(10, cancellationToken);
        }
    }
}
