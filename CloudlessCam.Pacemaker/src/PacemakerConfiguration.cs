using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CloudlessCam.Pacemaker
{
    /// <summary>
    /// TargetExecutableName and CheckIntervalSeconds keep their defaults because they have no
    /// setters; only the other values can be changed.
    /// </summary>
    public class PacemakerConfiguration
    {
        private string _targetExecutableName = "CloudlessCamCLI";
        private int _checkIntervalSeconds = 30; // Default 30 second check interval 

        /// <summary>
        /// Name of the executable to monitor and resuscitate  
        /// </summary>
        public string TargetExecutableName => _targetExecutableName;

        /// <summary>
        /// Waiting time in minutes after process stops before attempting resuscitation  
        /// </summary>
        public int WaitingTimeUntilResuscitationMinutes { get; set; } = 5; // Default 5 minutes 

        /// <summary>
        /// How often to check if process is running (in seconds)  
        /// </summary>
        public int CheckIntervalSeconds => _checkIntervalSeconds;

        /// <summary>
        /// How long to wait after service start before beginning process monitoring (in seconds)  
        /// </summary>
        public int StartupDelaySeconds { get; set; } = 60; // Default 60 seconds (1 minute)

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool IsChildProcessOutputRedirectionEnabled { get; set; }

        /// <summary>
        /// Get the full path to the executable  
        /// </summary>
        /// <returns>Full path to the target executable</returns>
        public string GetExecutablePath()
        {
            // Resolves the executable beside the running app, not via PATH. CloudlessCamCLI
            // becomes CloudlessCamCLI.exe in AppContext.BaseDirectory on Windows and stays without
            // an extension elsewhere.
            try
            {
                // Use the base directory of the app  
                string basePath = AppContext.BaseDirectory;
                string executablePath = _targetExecutableName;

                // Only add .exe extension on Windows platforms
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    executablePath += ".exe";
                }

                return Path.Combine(basePath, executablePath);
            }
            catch (Exception ex)
            {
                Logging.Debug(ex);
                // Callers get an empty string instead of an exception when the path cannot be
                // built.
                return string.Empty;
            }
        }
    }
}
