using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
///     In-process lock per nopCommerce order. Payment processing and the redirect callback
///     can overlap on one order, so GoCardless operations for the same order are serialised
///     through a process-wide mutex.
/// </summary>
public static class GoCardlessOrderLock
{
    private static readonly Dictionary<Guid, Entry> Entries = new Dictionary<Guid, Entry>();
    private static readonly object MapLock = new object();

    /// <summary>
    ///     Serialises GoCardless operations for one order. The returned handle <b>must</b> be
    ///     disposed (a using block) once the state mutation and persistence are done.
    /// </summary>
    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;
        lock (MapLock)
        {
            if (!Entries.TryGetValue(orderGuid, out entry))
            {
                entry = new Entry();
                Entries[orderGuid] = entry;
            }
            entry.RefCount++;
        }

        bool entered;
        try
        {
            entered = await entry.Gate.WaitAsync(timeoutMs);
        }
        catch
        {
            //Give the ref back so a failed wait can't leak an entry.
            ReleaseRef(orderGuid, entry, entered: false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void ReleaseRef(Guid orderGuid, Entry entry, bool entered)
    {
        if (entered)
            entry.Gate.Release();

        lock (MapLock)
        {
            entry.RefCount--;
            if (entry.RefCount <= 0 && Entries.TryGetValue(orderGuid, out var existing) && ReferenceEquals(existing, entry))
                Entries.Remove(orderGuid);
        }
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        public int RefCount;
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

        /// <summary>
        ///     Whether the caller actually holds the order's GoCardless operation slot.
        /// </summary>
        public bool Entered { get; }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            ReleaseRef(_orderGuid, _entry, Entered);
        }
    }
}
