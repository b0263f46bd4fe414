using System.Diagnostics;
using CloudlessCam.Update;

DotNetCoreEncoding.InitializeProviders();
Logging.InfoWriteLineAndLog($"UI language: {IniConfiguration.Instance.Language}");

if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project CloudlessCam.Update/example -- <program> [arguments...]");
    await Logging.FlushAsync();
    return 1;
}

var startInfo = new ProcessStartInfo(args[0]) { UseShellExecute = false };
CommandLineArgumentHelper.AddArguments(startInfo, args.Skip(1));
Logging.InfoWriteLineAndLog($"Starting: {CommandLineArgumentHelper.JoinForDisplay(args)}");

using var process = new SystemProcessInfoProcessStarter().Start(startInfo);
process.WaitForExit();
Logging.InfoWriteLineAndLog($"Exit code: {process.ExitCode}");
await Logging.FlushAsync();
return process.ExitCode;
