namespace Assist_Companion;

/// <summary>
/// Tracks a best-effort web-client connection from local HTTP requests.
/// </summary>
internal sealed class WebConnectionTracker
{
    /// <summary>
    /// The window is measured from the last recorded request, so clients must send activity more
    /// often than this to stay connected.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);

    private readonly object _sync = new();
    private readonly TimeSpan _timeout;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Null means no activity since construction or the last Reset.
    /// </summary>
    private DateTime? _lastActivityUtc;
    /// <summary>
    /// Remembers the last state announced to listeners, which may lag the computed IsConnected
    /// until Refresh runs.
    /// </summary>
    private bool _reportedConnected;

    public WebConnectionTracker(TimeSpan? timeout = null, Func<DateTime>? utcNow = null)
    {
        _timeout = timeout ?? DefaultTimeout;
        // Injectable for expiry tests. Production always uses the clock of the
        // local .NET process that receives HTTP requests.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public event Action<bool>? ConnectionStateChanged;

    public bool IsConnected
    {
        get
        {
            lock (_sync)
            {
                return IsConnectedAt(_utcNow());
            }
        }
    }

    public DateTime? LastActivityUtc
    {
        get
        {
            lock (_sync)
            {
                return _lastActivityUtc;
            }
        }
    }

    /// <summary>
    /// Only the first activity after a disconnect raises the event, so repeated requests do not
    /// spam listeners.
    /// </summary>
    public void RecordActivity()
    {
        var raiseConnected = false;
        lock (_sync)
        {
            _lastActivityUtc = _utcNow();
            if (!_reportedConnected)
            {
                _reportedConnected = true;
                raiseConnected = true;
            }

            if (raiseConnected)
            {
                // Events are raised inside the lock, so a Refresh or Reset on another thread cannot
                // announce its change between this change and its event. The lock is re-entrant,
                // so a handler on this thread may call back into this tracker.
                ConnectionStateChanged?.Invoke(true);
            }
        }
    }

    /// <summary>
    /// Expiry is detected only when this is called; nothing here schedules it.
    /// </summary>
    public void Refresh()
    {
        var raiseDisconnected = false;
        lock (_sync)
        {
            if (_reportedConnected && !IsConnectedAt(_utcNow()))
            {
                _reportedConnected = false;
                raiseDisconnected = true;
            }

            if (raiseDisconnected)
            {
                ConnectionStateChanged?.Invoke(false);
            }
        }
    }

    public void Reset()
    {
        bool wasConnected;
        lock (_sync)
        {
            wasConnected = _reportedConnected;
            _reportedConnected = false;
            _lastActivityUtc = null;
            if (wasConnected)
            {
                ConnectionStateChanged?.Invoke(false);
            }
        }
    }

    private bool IsConnectedAt(DateTime utcNow)
    {
        // Inclusive bound: with a 45 s timeout, activity exactly 45 s ago still counts as
        // connected.
        return _lastActivityUtc.HasValue && utcNow - _lastActivityUtc.Value <= _timeout;
    }
}
