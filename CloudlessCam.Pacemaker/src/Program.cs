using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using static CloudlessCam.Pacemaker.Logging;

namespace CloudlessCam.Pacemaker;

internal class Program
{
    // Global cancellation token source for graceful shutdown
    private static CancellationTokenSource? _cancellationTokenSource;

    // Track whether global exception handlers have been registered
    private static bool _globalHandlersRegistered;

    // Track whether shutdown handlers have been registered
    private static bool _shutdownHandlersRegistered;

    // Keeps the SIGTERM registration alive for the lifetime of the process
    private static PosixSignalRegistration? _terminateSignalRegistration;

    // Track whether startup has been logged once
    private static bool _startupLogged;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // Hide console window (for Windows)
    private static void HideConsoleWindow()
    {
        const int SW_HIDE = 0;
        var handle = GetConsoleWindow();
        if (handle != IntPtr.Zero)
        {
            Info("Hiding console window");
            ShowWindow(handle, SW_HIDE);
        }
    }

    private static readonly TimeSpan MainRestartDelay = TimeSpan.FromMinutes(10);

    private static async Task Main(string[] args)
    {
        try
        {
            await RunApplicationAsync(args);
        }
        catch (Exception ex)
        {
            Logging.Debug(ex);
            TryLogFatalExceptionAndFlush(ex);
            TryBreakIntoDebuggerIfAttached();
            throw;
        }
    }

    private static async Task RunApplicationAsync(string[] args)
    {
        RegisterGlobalExceptionHandlers();
        RegisterShutdownHandlers();
        EnsureCancellationTokenSource();

        if (ShouldShowHelp(args))
        {
            ShowHelp();
            return;
        }

        LogStartupOnce();
        DotNetCoreEncoding.InitializeProviders();

        if (IsWindowsPlatformProvider())
        {
            try
            {
                HideConsoleWindowProvider();
            }
            catch (Exception ex)
            {
                Logging.Debug(ex);
                Warning($"Failed to hide console window. Continuing in visible mode. Error: {ex.Message}");
            }
        }

        await RuntimeProvider(args, _cancellationTokenSource!.Token);
    }

    private static void TryLogFatalExceptionAndFlush(Exception exception)
    {
        try
        {
            Error(exception);
            FlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logging.Debug(ex);
            // Best effort only.
        }
    }

    private static void TryBreakIntoDebuggerIfAttached()
    {
        try
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        catch (Exception ex)
        {
            Logging.Debug(ex);
            // Ignore debugger attach/break failures so original exception is preserved.
        }
    }
    
    private static PacemakerConfiguration CreateConfiguration(string[] args)
    {
        var config = new PacemakerConfiguration();

        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--waiting-time", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "-w", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
                {
                    config.WaitingTimeUntilResuscitationMinutes = Math.Max(1, minutes);
                    Info($"Set waiting time to {config.WaitingTimeUntilResuscitationMinutes.ToString(CultureInfo.InvariantCulture)} minutes");
                    i++;
                }
                else
                {
                    Warning("Invalid --waiting-time value provided. Using default configuration.");
                }
            }
            else if (string.Equals(args[i], "--startup-delay", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(args[i], "-s", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                {
                    config.StartupDelaySeconds = Math.Max(0, seconds);
                    Info($"Set startup delay to {config.StartupDelaySeconds.ToString(CultureInfo.InvariantCulture)} seconds");
                    i++;
                }
                else
                {
                    Warning("Invalid --startup-delay value provided. Using default configuration.");
                }
            }
            else if (string.Equals(args[i], "--redirect-output", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(args[i], "-r", StringComparison.OrdinalIgnoreCase))
            {
                config.IsChildProcessOutputRedirectionEnabled = true;
                Info("Enabled child process output redirection");
            }
            else if (string.Equals(args[i], "--no-redirect-output", StringComparison.OrdinalIgnoreCase))
            {
                config.IsChildProcessOutputRedirectionEnabled = false;
                Info("Disabled child process output redirection");
            }
        }

        return config;
    }

    private static async Task RunPacemakerRuntimeAsync(string[] args, CancellationToken token)
    {
        Info($"CloudlessCam Pacemaker v{PacemakerHelper.Version} starting");
        Info($"User: {Environment.UserName}");
        Info($"Machine: {Environment.MachineName}");
        Info($"Command Line Arguments: {string.Join(" ", args)}");
        Info("Running in hidden mode (default behavior)");
        Info($"Platform: {RuntimeInformation.OSDescription}");

        var config = CreateConfiguration(args);

        if (config.StartupDelaySeconds > 0)
        {
            Info($"Delaying pacemaker start by {config.StartupDelaySeconds.ToString(CultureInfo.InvariantCulture)} seconds");
            try
            {
                await DelayProvider(TimeSpan.FromSeconds(config.StartupDelaySeconds), token);
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
                Logging.Debug(ex);
                return;
            }
        }

        await RunPacemakerSupervisorAsync(config, token);
    }

    private static async Task RunPacemakerSupervisorAsync(PacemakerConfiguration config, CancellationToken token)
    {
        var restartDelay = TimeSpan.FromSeconds(5);

        while (!token.IsCancellationRequested)
        {
            try
            {
                await ServiceExecutionProvider(config, token);
                break;
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
                Logging.Debug(ex);
                break;
            }
            catch (Exception ex)
            {
                Logging.Debug(ex);
                Error($"Pacemaker service crashed and will restart: {ex}");
                var delayText = restartDelay.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture);
                Info($"Restarting pacemaker service in {delayText} seconds");

                try
                {
                    await DelayProvider(restartDelay, token);
                }
                catch (OperationCanceledException delayEx) when (token.IsCancellationRequested)
                {
                    Logging.Debug(delayEx);
                    break;
                }

                restartDelay = TimeSpan.FromSeconds(Math.Min(restartDelay.TotalSeconds * 2, 300));
            }
        }
    }

    // Global exception handling setup
    private static void RegisterGlobalExceptionHandlers()
    {
        if (_globalHandlersRegistered) return;
        _globalHandlersRegistered = true;

        // Handle unhandled exceptions in the main thread
        AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
        
        // Handle unhandled exceptions in tasks
        TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;
    }

    // Shutdown handling setup
    private static void RegisterShutdownHandlers()
    {
        if (_shutdownHandlersRegistered) return;
        _shutdownHandlersRegistered = true;

        // Handle Ctrl+C (SIGINT) for graceful shutdown
        Console.CancelKeyPress += HandleConsoleCancelKeyPress;
        
        // Handle process shutdown (SIGTERM, SIGHUP, etc.)
        AppDomain.CurrentDomain.ProcessExit += HandleProcessExit;

        // Handle SIGTERM, which no longer raises ProcessExit on .NET 10
        _terminateSignalRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, HandleTerminateSignal);
    }

    private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            Error($"Unhandled exception: {exception}");
        }
        else
        {
            Error($"Unhandled exception: {e.ExceptionObject}");
        }
    }

    private static void HandleUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Error($"Unobserved task exception: {e.Exception}");
        e.SetObserved(); // Mark as handled to prevent process termination
    }

    private static void HandleConsoleCancelKeyPress(object sender, ConsoleCancelEventArgs e)
    {
        Info("Received Ctrl+C signal - initiating graceful shutdown");
        e.Cancel = true; // Prevent immediate process termination
        _cancellationTokenSource?.Cancel();
    }

    private static void HandleTerminateSignal(PosixSignalContext context)
    {
        Info("Received SIGTERM signal - initiating graceful shutdown");
        context.Cancel = true; // Prevent immediate process termination
        _cancellationTokenSource?.Cancel();
    }

    private static void HandleProcessExit(object sender, EventArgs e)
    {
        Info("Process exit event triggered - initiating graceful shutdown");
        _cancellationTokenSource?.Cancel();
    }

    private static void EnsureCancellationTokenSource()
    {
        if (_cancellationTokenSource is not null) return;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    private static void LogStartupOnce()
    {
        if (_startupLogged)
        {
            return;
        }

        _startupLogged = true;
        Info("STARTAPPLICATION");
        LogStartupEnvironmentDetails();
    }

    private static void LogStartupEnvironmentDetails()
    {
        try
        {
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            var systemBootTimeUtc = DateTime.UtcNow - uptime;
            var osDescription = RuntimeInformation.OSDescription?.Trim() ?? "unknown";
            var frameworkDescription = RuntimeInformation.FrameworkDescription?.Trim() ?? "unknown";
            var osArchitecture = RuntimeInformation.OSArchitecture.ToString();
            var processArchitecture = RuntimeInformation.ProcessArchitecture.ToString();

            Info(
                $"STARTAPPLICATION Environment: OS={osDescription}, OSArch={osArchitecture}, ProcessArch={processArchitecture}, Framework={frameworkDescription}, RuntimeVersion={Environment.Version}, Is64BitOS={Environment.Is64BitOperatingSystem}, Is64BitProcess={Environment.Is64BitProcess}, ProcessorCount={Environment.ProcessorCount}, Machine={Environment.MachineName}");
            Info(
                $"STARTAPPLICATION Uptime: {uptime.ToString("c", CultureInfo.InvariantCulture)} (boot: {systemBootTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC)");
        }
        catch (Exception ex)
        {
            Logging.Debug(ex);
            Logging.Debug($"Program.LogStartupEnvironmentDetails failed: {ex}");
        }
    }

    private static bool ShouldShowHelp(string[] args)
    {
        return Array.Exists(args, arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static void ShowHelp()
    {
        Console.WriteLine($"CloudlessCam Pacemaker v{PacemakerHelper.Version}");
        Console.WriteLine("=============================================");
        Console.WriteLine();
        Console.WriteLine("A process monitor that ensures CloudlessCam CLI stays running.");
        Console.WriteLine("Runs hidden by default for background operation.");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  CloudlessCamPacemaker [OPTIONS]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -w, --waiting-time <minutes>   Set waiting time until resuscitation in minutes (default: 5)");
        Console.WriteLine("  -s, --startup-delay <seconds>  Delay pacemaker start in seconds (default: 60)");
        Console.WriteLine("  -r, --redirect-output          Enable child process output redirection (default: disabled)");
        Console.WriteLine("  --no-redirect-output           Disable child process output redirection");
        Console.WriteLine("  -h, --help                     Show this help message");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine("  CloudlessCamPacemaker                          # Monitor CLI with 5-minute resuscitation time");
        Console.WriteLine("  CloudlessCamPacemaker --waiting-time 10         # Monitor CLI with 10-minute resuscitation time");
        Console.WriteLine("  CloudlessCamPacemaker --startup-delay 90        # Delay start by 90 seconds");
        Console.WriteLine("  CloudlessCamPacemaker --redirect-output         # Log child process output");
        Console.WriteLine();
        Console.WriteLine("Cross-Platform Autostart Support:");
        Console.WriteLine("  Windows: Registry autostart");
        Console.WriteLine("  Linux:   Desktop autostart files");
        Console.WriteLine("  macOS:   Login Items");
        Console.WriteLine();
        Console.WriteLine("Note: Pacemaker runs hidden by default and logs to files for monitoring.");
        Console.WriteLine();
    }

    private static Func<string[], CancellationToken, Task> _runtimeProvider = (args, token) => RunPacemakerRuntimeAsync(args, token);

    private static Func<PacemakerConfiguration, CancellationToken, Task> _serviceExecutionProvider =
        (config, token) => new PacemakerBackgroundService(config, null, null).ExecuteAsync(token);

    private static Func<TimeSpan, CancellationToken, Task> _delayProvider = (delay, token) => Task.Delay(delay, token);

    private static Func<bool> _isWindowsPlatformProvider = () => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static Action _hideConsoleWindowProvider = HideConsoleWindow;

    internal static Func<string[], CancellationToken, Task> RuntimeProvider => _runtimeProvider;

    internal static Func<PacemakerConfiguration, CancellationToken, Task> ServiceExecutionProvider => _serviceExecutionProvider;

    internal static Func<TimeSpan, CancellationToken, Task> DelayProvider => _delayProvider;

    internal static Func<bool> IsWindowsPlatformProvider => _isWindowsPlatformProvider;

    internal static Action HideConsoleWindowProvider => _hideConsoleWindowProvider;
}
