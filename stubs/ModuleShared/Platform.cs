// Stand-in for the host program's library (ModuleShared): real figures of this machine, and caches.
using System.Collections.Concurrent;

namespace ModuleShared;

public class CpuInfo
{
    public int TotalCores { get; set; }
}

public interface IPlatformInfo
{
    CpuInfo CPUInfo { get; }
    SupportedOS OS { get; }
    int GetThreadQueueLength();
    long GetFreeDiskSpaceMB();
    long GetFreeRAMMB();
    double GetLoadAvg();
}

public class PlatformInfo : IPlatformInfo
{
    public CpuInfo CPUInfo { get; } = new() { TotalCores = Environment.ProcessorCount };

    public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;

    public int GetThreadQueueLength() => (int)ThreadPool.PendingWorkItemCount;

    public long GetFreeDiskSpaceMB() => new DriveInfo(Path.GetFullPath(".")).AvailableFreeSpace / (1024 * 1024);

    public long GetFreeRAMMB()
    {
        var line = File.Exists("/proc/meminfo") ? File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:")) : null;
        return line == null ? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024) : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
    }

    public double GetLoadAvg()
        => File.Exists("/proc/loadavg") ? double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
}

public interface ICacheProvider<TKey, TValue>
{
    bool TryGetValue(TKey key, out TValue value);
    void Add(TKey key, TValue value, TimeSpan lifetime);
}

/// <summary>A dictionary whose entries expire after their lifetime.</summary>
public class CacheProvider<TKey, TValue> : ICacheProvider<TKey, TValue>
{
    private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime Expires)> entries = new();

    public bool TryGetValue(TKey key, out TValue value)
    {
        value = default;
        if (!entries.TryGetValue(key, out var entry))
            return false;
        if (entry.Expires <= DateTime.UtcNow)
            return entries.TryRemove(key, out _) && false;
        value = entry.Value;
        return true;
    }

    public void Add(TKey key, TValue value, TimeSpan lifetime) => entries[key] = (value, DateTime.UtcNow + lifetime);
}

/// <summary>A value made by its factory on first use and kept until invalidated or past its lifetime.</summary>
public class CachedValue<T> : IDisposable
{
    private readonly Func<Task<T>> factory;
    private readonly TimeSpan? lifetime;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Task<T> value;
    private DateTime made;

    public CachedValue(Func<T> factory, bool threadSafe = false, TimeSpan? lifetime = null)
    {
        this.factory = () => Task.FromResult(factory());
        this.lifetime = lifetime;
    }

    public CachedValue(Func<Task<T>> asyncFactory) => factory = asyncFactory;

    public T Value => GetValueAsync().GetAwaiter().GetResult();

    public async Task<T> GetValueAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (value == null || value.IsFaulted || (lifetime.HasValue && DateTime.UtcNow - made > lifetime))
            {
                made = DateTime.UtcNow;
                value = factory();
            }
        }
        finally
        {
            gate.Release();
        }
        return await value;
    }

    public void Invalidate() => value = null;

    public void Dispose() => gate.Dispose();

    public static implicit operator T(CachedValue<T> cached) => cached.Value;
}
