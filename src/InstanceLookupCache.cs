using System;
using System.Collections.Generic;

namespace ADSModule;

/// <summary>
/// Small TTL-free identity cache. Returns a cached object when <paramref name="isLive"/>
/// still vouches for it; otherwise resolves a fresh one and caches it when it is not null.
/// </summary>
internal sealed class InstanceLookupCache<T> where T : class
{
    private readonly Dictionary<string, T> entries = new();
    private readonly object sync = new();

    /// <summary>
    /// The lock is held while isLive and resolve run, so concurrent lookups wait on each other,
    /// including lookups for different keys. A null result is never stored, so it is resolved again
    /// on the next call.
    /// </summary>
    public T Get(string key, Func<string, T> resolve, Func<T, bool> isLive)
    {
        lock (sync)
        {
            if (entries.TryGetValue(key, out T cached))
            {
                if (isLive(cached))
                    return cached;
                // The stale entry is dropped first, so a null resolve leaves no entry behind.
                entries.Remove(key);
            }

            T resolved = resolve(key);
            if (resolved is not null)
                entries[key] = resolved;
            return resolved;
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            entries.Clear();
        }
    }
}
