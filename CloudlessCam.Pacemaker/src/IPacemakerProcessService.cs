namespace CloudlessCam.Pacemaker;

public interface IPacemakerProcessService
{
    bool IsProcessRunning(string processName);

    bool RestartProcess(PacemakerConfiguration config);
}
