namespace Assist_Companion;

/// <summary>
/// Owns the machine-wide mutex for the user's single WinForms process. The
/// mutex name is intentionally independent of the runtime HTTP port.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The Global prefix places the name in the machine-wide namespace, so instances in other
    /// sessions on the same machine also see it.
    /// </summary>
    private const string ApplicationMutexName = "Global\\AssistCompanion-3C734006-7E2D-4DE7-A041-B79E87998BBD";
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SingleInstanceGuard? TryAcquire()
        => TryAcquire(ApplicationMutexName);

    internal static SingleInstanceGuard? TryAcquire(string mutexName)
    {
        try
        {
            // Passing true requests ownership at creation; createdNew is false when any process
            // already holds the name, even if it is no longer running.
            var mutex = new Mutex(true, mutexName, out var createdNew);
            if (!createdNew)
            {
                // We did not acquire ownership, so disposing the handle must
                // not release another process's mutex.
                mutex.Dispose();
                return null;
            }

            return new SingleInstanceGuard(mutex);
        }
        catch (UnauthorizedAccessException)
        {
            // An ACL that prevents acquisition is treated like a mutex that
            // could not be acquired.
            return null;
        }
    }

    /// <summary>
    /// Releasing before disposing lets the next instance acquire the mutex immediately instead of
    /// hitting an abandoned mutex.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // A secondary cleanup path should not replace the original
            // shutdown/startup exception. The handle is still disposed.
        }
        _mutex.Dispose();
    }
}
