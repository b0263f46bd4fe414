using System.Diagnostics;
using Xunit;

namespace CloudlessCam.Update.Tests;

public class CommandLineArgumentHelperTests
{
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", @"""""")]
    [InlineData("a b", @"""a b""")]
    [InlineData(@"say ""hi""", @"""say \""hi\""""")]
    [InlineData(@"a\""b", @"""a\\\""b""")]
    [InlineData(@"C:\my dir\", @"""C:\my dir\\""")]
    public void JoinForDisplayQuotesArgumentsThatNeedIt(string argument, string shown)
    {
        Assert.Equal($"run {shown}", CommandLineArgumentHelper.JoinForDisplay(new[] { "run", argument }));
    }

    [Fact]
    public void StarterRunsProgramWithAddedArguments()
    {
        var startInfo = new ProcessStartInfo("sh") { RedirectStandardOutput = true };
        CommandLineArgumentHelper.AddArguments(startInfo, new[] { "-c", "printf '[%s]' \"$@\"", "sh", "a b", "", @"say ""hi""" });

        using var process = new SystemProcessInfoProcessStarter().Start(startInfo);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(@"[a b][][say ""hi""]", output);
    }
}
