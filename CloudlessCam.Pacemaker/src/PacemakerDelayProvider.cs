namespace CloudlessCam.Pacemaker;

internal sealed class PacemakerDelayProvider : IPacemakerDelayProvider
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}
