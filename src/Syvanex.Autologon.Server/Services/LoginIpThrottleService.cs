using System.Collections.Concurrent;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Per-IP+time-window failed-login counter, shared across local and SSO
/// admin sign-ins. The login pages above this service can be reached from
/// anywhere, so there's no other line of defence if this gets removed.
///
/// Lives as a singleton because the counters are runtime-only by design —
/// admins who want to actively manage their block list see which IPs are
/// blocked right now and unblock without restarting anything.
/// </summary>
public sealed class LoginIpThrottleService
{
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new();
    /// <summary>
    /// Starts at MinValue so the first sweep check always passes the one-minute interval.
    /// </summary>
    private long _lastSweepTicks = DateTimeOffset.MinValue.UtcTicks;
    private static readonly TimeSpan MinSweepInterval = TimeSpan.FromMinutes(1);
    // Tuned for memory floor, not abuse detection. Past this count, expired buckets are swept before new IPs are added.
    private const int MaxTrackedIps = 50000;

    /// <summary>Increments the counter for this IP. True if they've crossed the cap.</summary>
    public bool ShouldBlock(string ip, int maxAttempts, int windowMinutes)
    {
        var now = DateTimeOffset.UtcNow;

        // Sweeps only at the cap. The cap is soft: if nothing has expired, new IPs are still added
        // past it.
        if (_buckets.Count >= MaxTrackedIps)
        {
            TrySweep(now, windowMinutes);
        }

        // Under contention GetOrAdd may run the factory more than once, but only one bucket is
        // kept. The lock below serialises updates to it.
        var bucket = _buckets.GetOrAdd(ip, _ => new Bucket { WindowStartUtc = now });

        lock (bucket)
        {
            // The window is fixed, not sliding. With 10 attempts in 5 minutes, the 11th call
            // inside the window blocks. The first call at or after 5 minutes restarts the count at
            // 1.
            if (now - bucket.WindowStartUtc >= TimeSpan.FromMinutes(windowMinutes))
            {
                bucket.WindowStartUtc = now;
                bucket.Count = 0;
            }
            bucket.Count++;
            return bucket.Count > maxAttempts;
        }
    }

    /// <summary>Throttles sweeps to at most once per minute.</summary>
    private void TrySweep(DateTimeOffset now, int windowMinutes)
    {
        var last = Interlocked.Read(ref _lastSweepTicks);
        if (now.UtcTicks - last < MinSweepInterval.Ticks)
        {
            return;
        }
        
        // Only the thread that wins the compare-exchange sweeps; the others return.
        if (Interlocked.CompareExchange(ref _lastSweepTicks, now.UtcTicks, last) != last)
        {
            return;
        }

        SweepExpired(now, windowMinutes);
    }

    /// <summary>
    /// Removes buckets whose window has expired so the dictionary doesn't
    /// grow unbounded under sustained traffic. Enumerating the dictionary
    /// directly avoids copying every bucket into a List.
    /// </summary>
    private void SweepExpired(DateTimeOffset now, int windowMinutes)
    {
        var windowAfter = TimeSpan.FromMinutes(windowMinutes);

        // Enumerating a ConcurrentDictionary tolerates concurrent adds and removals.
        foreach (var (ip, bucket) in _buckets)
        {
            bool expired;
            lock (bucket)
            {
                expired = (now - bucket.WindowStartUtc) >= windowAfter;
            }

            if (expired)
            {
                _buckets.TryRemove(ip, out _);
            }
        }
    }

    /// <summary>
    /// Currently-tracked buckets, in-window only, with block state pre-computed.
    /// </summary>
    public List<ThrottledIp> Snapshot(int maxAttempts, int windowMinutes)
    {
        var now = DateTimeOffset.UtcNow;
        var result = new List<ThrottledIp>();

        foreach (var (ip, bucket) in _buckets)
        {
            DateTimeOffset windowStart;
            int count;
            lock (bucket)
            {
                windowStart = bucket.WindowStartUtc;
                count = bucket.Count;
            }

            if (now - windowStart >= TimeSpan.FromMinutes(windowMinutes))
            {
                continue;
            }

            result.Add(new ThrottledIp(
                Ip: ip,
                Count: count,
                IsBlocked: count > maxAttempts,
                WindowStartUtc: windowStart,
                WindowEndsUtc: windowStart.AddMinutes(windowMinutes)));
        }

        // Highest counts first, so the busiest IPs head the admin list.
        result.Sort((a, b) => b.Count.CompareTo(a.Count));
        return result;
    }

    /// <summary>Forget about this IP — used by the admin "Unblock" button.</summary>
    public bool Unblock(string ip) => _buckets.TryRemove(ip, out _);

    private sealed class Bucket
    {
        public int Count;
        public DateTimeOffset WindowStartUtc;
    }

    public sealed record ThrottledIp(
        string Ip,
        int Count,
        bool IsBlocked,
        DateTimeOffset WindowStartUtc,
        DateTimeOffset WindowEndsUtc);
}
