using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudlessCam.Pacemaker.Tests;

public class ProgramTests
{
    [Fact]
    public async Task HelpPrintsUsageWithVersionAndReturnsWithoutMonitoring()
    {
        using var process = StartPacemaker("--help");
        var output = await ReadUntilAsync(process, "Note: Pacemaker runs hidden");

        Assert.True(process.WaitForExit(10000));
        Assert.Equal(0, process.ExitCode);
        Assert.StartsWith("CloudlessCam Pacemaker v1.0.0", output);
        Assert.Contains("-w, --waiting-time <minutes>", output);
        Assert.DoesNotContain("STARTAPPLICATION", output);
    }

    [Theory]
    [InlineData("-w 0 -s -5 -r --no-redirect-output", "Set waiting time to 1 minutes|Set startup delay to 0 seconds|Enabled child process output redirection|Child process output redirection: Disabled")]
    [InlineData("--redirect-output --startup-delay 0 --waiting-time abc", "[Warning] Invalid --waiting-time value provided|Waiting time until resuscitation: 5 minutes|Child process output redirection: Enabled")]
    [InlineData("-s", "[Warning] Invalid --startup-delay value provided|Delaying pacemaker start by 60 seconds")]
    public async Task OptionsSetConfigurationAndInvalidValuesKeepDefaults(string arguments, string expectedLines)
    {
        var expected = expectedLines.Split('|');
        using var process = StartPacemaker(arguments.Split(' '));
        try
        {
            var output = await ReadUntilAsync(process, expected[^1]);

            Assert.Contains("STARTAPPLICATION", output);
            Assert.All(expected, line => Assert.Contains(line, output));
        }
        finally
        {
            process.Kill(true);
        }
    }

    [Theory]
    [InlineData("INT", "Received Ctrl+C signal")]
    [InlineData("TERM", "Received SIGTERM signal")]
    public async Task SignalStopsMonitoringAndExits(string signal, string receivedLine)
    {
        using var process = StartPacemaker("-s", "0");
        await ReadUntilAsync(process, "Configuration - Child process output redirection");

        Process.Start("kill", $"-{signal} {process.Id.ToString()}")!.WaitForExit();
        var output = await ReadUntilAsync(process, "Process exit event triggered");

        Assert.True(process.WaitForExit(10000));
        Assert.Equal(0, process.ExitCode);
        Assert.Contains(receivedLine, output);
        Assert.Contains("Pacemaker Background Service stopped", output);
    }

    [Fact]
    public async Task CtrlCDuringStartupDelayExitsWithoutCrash()
    {
        using var process = StartPacemaker();
        await ReadUntilAsync(process, "Delaying pacemaker start by 60 seconds");

        Process.Start("kill", $"-INT {process.Id.ToString()}")!.WaitForExit();
        var output = await ReadUntilAsync(process, "Process exit event triggered");

        Assert.True(process.WaitForExit(10000));
        Assert.Equal(0, process.ExitCode);
        Assert.DoesNotContain("Unhandled exception", output);
    }

    private static Process StartPacemaker(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CloudlessCamPacemaker"))
        {
            RedirectStandardOutput = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return Process.Start(startInfo)!;
    }

    private static async Task<string> ReadUntilAsync(Process process, string awaitedText)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var output = new StringBuilder();
        string? line;
        do
        {
            line = await process.StandardOutput.ReadLineAsync(timeout.Token);
            output.AppendLine(line);
        }
        while (line != null && !line.Contains(awaitedText));

        return output.ToString();
    }
}
