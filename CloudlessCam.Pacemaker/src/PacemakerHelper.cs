using System.Reflection;

namespace CloudlessCam.Pacemaker;

public static class PacemakerHelper
{
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string WorkingDirectoryPath => AppContext.BaseDirectory;

    public static string TempDirectoryPath => Path.GetTempPath();
}
