namespace CloudlessCam.Pacemaker;

internal interface IPacemakerProcess : IDisposable
{
    int Id { get; }

    DateTime StartTime { get; }

    bool HasExited { get; }

    int ExitCode { get; }

    void BeginOutputReadLine(Action<string> onLine);

    void BeginErrorReadLine(Action<string> onLine);
}
