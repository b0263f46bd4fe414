namespace CloudlessCam.Pacemaker;

public interface IPacemakerDelayProvider
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
