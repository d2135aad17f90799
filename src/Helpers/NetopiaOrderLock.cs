/*
 * Serializes work per order GUID across async callers. LockAsync joins a shared per-GUID entry,
 * waits on its one-slot semaphore, and returns a Handle. Disposing the Handle releases the
 * semaphore only if it was entered, and it drops the reference. Under Gate the entries are
 * reference-counted and removed when the last holder or waiter leaves.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

public static class NetopiaOrderLock
{
    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int References;
    }

    private static readonly Dictionary<Guid, Entry> Entries = new();
    private static readonly object Gate = new();

    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;
        lock (Gate)
        {
            if (!Entries.TryGetValue(orderGuid, out entry))
            {
                entry = new Entry();
                Entries[orderGuid] = entry;
            }
            // Counted before waiting, so a concurrent Release cannot remove the entry this caller
            // is about to wait on.
            entry.References++;
        }

        bool entered;
        try
        {
            // On timeout this returns a Handle with Entered false rather than throwing, so callers
            // must check Entered.
            entered = await entry.Semaphore.WaitAsync(timeoutMs);
        }
        catch
        {
            Release(orderGuid, entry, entered: false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid orderGuid, Entry entry, bool entered)
    {
        if (entered)
            entry.Semaphore.Release();

        lock (Gate)
        {
            entry.References--;
            // Removes only the entry this handle joined, not a newer one under the same GUID.
            if (entry.References <= 0 && Entries.TryGetValue(orderGuid, out var current) && ReferenceEquals(current, entry))
                Entries.Remove(orderGuid);
        }
    }

    public sealed class Handle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly Entry _entry;
        private bool _disposed;

        internal Handle(Guid orderGuid, object entry, bool entered)
        {
            _orderGuid = orderGuid;
            _entry = (Entry)entry;
            Entered = entered;
        }

        public bool Entered { get; }

        public void Dispose()
        {
            // Repeated Dispose calls release only once.
            if (_disposed)
                return;
            _disposed = true;
            Release(_orderGuid, _entry, Entered);
        }
    }
}
