namespace TaskPier;

/// <summary>Asks the poll worker for a check soon. Requests made while one is pending count once.</summary>
internal sealed class PollTrigger
{
    /// <summary>How soon after a user's "Check now" another one is refused.</summary>
    public static readonly TimeSpan UserCooldown = TimeSpan.FromSeconds(10);

    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly object _gate = new();
    private DateTime? _lastUserUtc;

    public void Request()
    {
        lock (_gate)
            if (_signal.CurrentCount == 0) _signal.Release();
    }

    /// <summary>A user's "Check now"; refused with the wait left while the last one is too recent.</summary>
    public bool TryRequestByUser(DateTime nowUtc, out TimeSpan wait)
    {
        lock (_gate)
        {
            if (_lastUserUtc is { } last && nowUtc - last < UserCooldown)
            {
                wait = UserCooldown - (nowUtc - last);
                return false;
            }
            _lastUserUtc = nowUtc;
        }
        wait = TimeSpan.Zero;
        Request();
        return true;
    }

    /// <summary>True when a check was requested, false when the timeout went by first.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
