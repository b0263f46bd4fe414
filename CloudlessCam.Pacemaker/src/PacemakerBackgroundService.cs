/*
 * Polls whether a named process is running and asks the process service to restart it once it has
 * been absent for the configured number of minutes. ExecuteAsync loops until the token is
 * cancelled. Each pass checks the process, updates lastSeen and wasRunning, and decides whether to
 * restart. It then waits CheckIntervalSeconds through the delay provider. Process checks and
 * delays go through injected interfaces with default implementations, so callers can substitute
 * their own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace CloudlessCam.Pacemaker
{
    public class PacemakerBackgroundService
    {
        private readonly PacemakerConfiguration _config;
        private readonly IPacemakerProcessService _processService;
        private readonly IPacemakerDelayProvider _delayProvider;

        /// <summary>
        /// Only config is required. Passing null for either service falls back to
        /// PacemakerProcessService or PacemakerDelayProvider.
        /// </summary>
        public PacemakerBackgroundService(
            PacemakerConfiguration config,
            IPacemakerProcessService? processService = null,
            IPacemakerDelayProvider? delayProvider = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _processService = processService ?? new PacemakerProcessService();
            _delayProvider = delayProvider ?? new PacemakerDelayProvider();
        }

        public async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Logging.Info("Pacemaker Background Service started");
            Logging.Info($"Configuration - Target executable: {_config.TargetExecutableName}");
            Logging.Info($"Configuration - Waiting time until resuscitation: {_config.WaitingTimeUntilResuscitationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)} minutes");
            Logging.Info($"Configuration - Check interval: {_config.CheckIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} seconds");
            Logging.Info($"Configuration - Startup delay: {_config.StartupDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} seconds");
            Logging.Info($"Configuration - Child process output redirection: {(_config.IsChildProcessOutputRedirectionEnabled ? "Enabled" : "Disabled")}");

            // Check and rotate log file if it has become too large  
            Logging.CheckAndRotateLogFile();

            // lastSeen starts at loop start, so a process that is never seen gets its first
            // restart one full waiting time later. With the default that is after 5 minutes.
            var lastSeen = DateTime.UtcNow;
            // wasRunning only gates the transition messages, so each appearance or disappearance
            // is logged once rather than on every poll.
            bool wasRunning = false;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    bool isRunning = _processService.IsProcessRunning(_config.TargetExecutableName);
                    var now = DateTime.UtcNow;

                    if (isRunning)
                    {
                        lastSeen = now;
                        if (!wasRunning)
                        {
                            Logging.Info($"Process {_config.TargetExecutableName} detected as running");
                            wasRunning = true;
                        }
                    }
                    else
                    {
                        if (wasRunning)
                        {
                            Logging.Info($"Process {_config.TargetExecutableName} is no longer running");
                            wasRunning = false;
                        }

                        // Measured from the last poll that saw the process or the last successful
                        // restart, not from the exact moment it exited.
                        var timeSinceLastSeen = now - lastSeen;

                        // With a 5 minute wait and 30 second polls, an absence of 5.2 minutes
                        // satisfies 5.2 >= 5 and triggers a restart. An absence of 4.9 minutes
                        // only logs the remaining time.
                        if (timeSinceLastSeen.TotalMinutes >= _config.WaitingTimeUntilResuscitationMinutes)
                        {
                            // Don't resuscitate the CLI daemon if the GUI is running.
                            if (_config.TargetExecutableName.Contains("CLI", StringComparison.OrdinalIgnoreCase) &&
                                _processService.IsProcessRunning("CloudlessCamGUI"))
                            {
                                Logging.Info("CloudlessCamGUI is running - skipping CLI daemon resuscitation");
                                // Resetting lastSeen restarts the waiting period. After the GUI
                                // exits, the CLI target is therefore restarted within one waiting
                                // time of the last skip.
                                lastSeen = now;
                            }
                            else
                            {
                                Logging.Info($"Waiting time reached ({_config.WaitingTimeUntilResuscitationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)} minutes)");

                                var timeSinceLastSeenStr = timeSinceLastSeen.TotalMinutes.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                                Logging.Info($"Time since last seen: {timeSinceLastSeenStr} minutes");
                                Logging.Info($"Resuscitating {_config.TargetExecutableName}...");

                                // Restart the process
                                if (_processService.RestartProcess(_config))
                                {
                                    // lastSeen is reset only on success, so a failed restart keeps
                                    // the old value and is retried on the next poll, one check
                                    // interval later.
                                    lastSeen = now;
                                    Logging.Info($"Successfully resuscitated {_config.TargetExecutableName}");
                                }
                                else
                                {
                                    Logging.Error($"Failed to resuscitate {_config.TargetExecutableName}");
                                }
                            }
                        }
                        else
                        {
                            // For example, a 5 minute wait with 3.5 minutes elapsed logs "1.5
                            // minutes until resuscitation".
                            var timeUntilResuscitation = _config.WaitingTimeUntilResuscitationMinutes - timeSinceLastSeen.TotalMinutes;
                            if (timeUntilResuscitation > 0)
                            {
                                var timeStr = timeUntilResuscitation.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                Logging.Debug($"Waiting for {_config.TargetExecutableName} ({timeStr} minutes until resuscitation)");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a check or restart is logged and swallowed, so monitoring
                    // continues. The delay below still runs, so repeated failures are spaced by
                    // the check interval.
                    Logging.Debug(ex);
                    Logging.Error($"Error monitoring process: {ex}");
                    Logging.Error(ex);
                }

                // Wait for the configured interval before next check
                try
                {
                    // The token is passed in so a stop request can interrupt the wait instead of
                    // letting it run out.
                    await _delayProvider.DelayAsync(TimeSpan.FromSeconds(_config.CheckIntervalSeconds), stoppingToken);
                }
                catch (OperationCanceledException ex) when (stoppingToken.IsCancellationRequested)
                {
                    Logging.Debug(ex);
                    break; // Exit the loop when cancellation is requested
                }
            }

            // Reached either through the break above or when the loop condition sees cancellation
            // before the next check.
            Logging.Info("Pacemaker Background Service stopped");
        }
    }
}
