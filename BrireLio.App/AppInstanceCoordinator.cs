/*
 * Uses a named mutex to pick one primary process per session and a named auto-reset event that
 * secondary processes set to wake it. The primary registers a thread-pool wait on the event, and
 * each signal runs its restore action.
 */
namespace BrireLio.App;

/// <summary>
/// Ensures the support UI has one process and one session owner.
/// Additional launches transfer their intent to the primary process and exit.
/// </summary>
internal sealed class AppInstanceCoordinator : IDisposable
{
    private const string DefaultInstanceName = @"Local\BRIRELIO.App.Singleton.v1";
    private const string DefaultRestoreSignalName = @"Local\BRIRELIO.App.Restore.v1";

    private readonly Mutex instanceMutex;
    private readonly EventWaitHandle restoreSignal;
    private readonly bool ownsMutex;

    internal AppInstanceCoordinator(
        string instanceName = DefaultInstanceName,
        string restoreSignalName = DefaultRestoreSignalName)
    {
        // Initial ownership is granted only when this call creates the mutex. A process that opens
        // an existing one gets false and becomes secondary.
        instanceMutex = new Mutex(true, instanceName, out bool createdNewMutex);
        ownsMutex = createdNewMutex;
        IsPrimary = createdNewMutex;
        restoreSignal = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            restoreSignalName);
    }

    internal bool IsPrimary { get; }

    internal RegisteredWaitHandle RegisterRestore(Action restore)
        => ThreadPool.RegisterWaitForSingleObject(
            restoreSignal,
            (_, timedOut) =>
            {
                if (!timedOut)
                    restore();
            },
            null,
            Timeout.Infinite,
            false);

    internal void SignalPrimary()
        => restoreSignal.Set();

    public void Dispose()
    {
        restoreSignal.Dispose();
        // ReleaseMutex is called only by the instance that created and owns the mutex, because a
        // secondary never acquired it.
        if (ownsMutex)
            instanceMutex.ReleaseMutex();
        instanceMutex.Dispose();
    }
}
