// Stand-in for the host program's library (ModuleShared): utilities and extension methods, doing
// the real work (PATH search, processes, downloads, zips, hashes).
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ModuleShared;

public static class Utilities
{
    private static readonly HttpClient http = new();

    public static ILogger DefaultLogger { get; } = new Logger("Core");

    public static string GetEnvPathContaining(string executable)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, executable))
            .FirstOrDefault(File.Exists);

    public static void DeleteDirectoryForce(string path)
    {
        var dir = new DirectoryInfo(path);
        if (!dir.Exists)
            return;
        foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories))
            file.Attributes = FileAttributes.Normal;
        dir.Delete(true);
    }

    /// <summary>Runs a program, hands each output line to output and returns its exit code (-1 on timeout).</summary>
    public static async Task<int> RunUtilityAsync(string path, string args, string workingDirectory, string stdin, bool elevated, Dictionary<string, string> environment, int timeoutMs, bool useShell, Action<string> output, bool hidden)
    {
        var info = new ProcessStartInfo(path, args) { WorkingDirectory = workingDirectory ?? "", RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var variable in environment ?? [])
            info.Environment[variable.Key] = variable.Value;
        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output?.Invoke(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            return -1;
        }
        return process.ExitCode;
    }

    public static async Task<bool> DownloadFileWithProgressAsync(string url, string destination, RunningTask task, bool overwrite, string userAgent)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(userAgent);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return false;
            await using var file = File.Create(destination);
            await response.Content.CopyToAsync(file);
            if (task != null)
                task.ProgressPercent = 100;
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Extracts the entries below archiveRootEntryPath into destination/finalRootDirectoryName.</summary>
    public static Task ExtractZipArchiveAsync(string archivePath, string destination, string archiveRootEntryPath = null, string finalRootDirectoryName = null, bool overwriteFiles = false, bool deleteExistingFolderOnOverwrite = false)
    {
        var target = Path.GetFullPath(Path.Combine(destination, finalRootDirectoryName ?? archiveRootEntryPath ?? ""));
        if (overwriteFiles && deleteExistingFolderOnOverwrite)
            DeleteDirectoryForce(target);
        var prefix = string.IsNullOrEmpty(archiveRootEntryPath) ? "" : archiveRootEntryPath.TrimEnd('/') + "/";
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (!name.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var path = Path.GetFullPath(Path.Combine(target, name[prefix.Length..]));
            if (!path.StartsWith(target, StringComparison.Ordinal))
                continue;
            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwriteFiles);
        }
        return Task.CompletedTask;
    }

    public static string GetFileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

public static class Extensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source.ToList())
            action(item);
    }

    public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        => dictionary != null && key != null && dictionary.TryGetValue(key, out var value) ? value : defaultValue;

    public static bool TryGetValue<T>(this IDictionary<string, string> dictionary, string key, out T value)
    {
        value = default;
        if (!dictionary.TryGetValue(key, out var text))
            return false;
        try
        {
            value = text.CoerceInto<T>();
            return true;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidCastException or ArgumentException)
        {
            return false;
        }
    }

    public static void UpdateRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
    {
        foreach (var pair in source ?? new Dictionary<TKey, TValue>())
            target[pair.Key] = pair.Value;
    }

    public static bool GetBool(this string value)
        => value != null && (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || value.Trim() is "1" or "yes" or "Yes");

    public static T CoerceInto<T>(this string value)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(string))
            return (T)(object)value;
        if (type.IsEnum)
            return (T)Enum.Parse(type, value, true);
        if (type == typeof(bool))
            return (T)(object)bool.Parse(value.Trim());
        if (typeof(IConvertible).IsAssignableFrom(type))
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        return JsonConvert.DeserializeObject<T>(value);
    }

    public static string RegexReplace(this string input, string pattern, string replacement) => Regex.Replace(input, pattern, replacement);

    /// <summary>Replaces each "{Name}" in format with the value of the member Name of values.</summary>
    public static string MergeMembersIntoFormat(this object values, string format)
        => values.GetType().GetProperties().Aggregate(format, (text, p) => text.Replace("{" + p.Name + "}", p.GetValue(values)?.ToString() ?? ""));
}

/// <summary>A set of port ranges written "low:high" or "port", separated by ';'.</summary>
public class SparseRange
{
    public List<(int Low, int High)> Ranges { get; } = [];

    public IEnumerable<int> Values => Ranges.SelectMany(r => Enumerable.Range(r.Low, r.High - r.Low + 1));

    public static bool TryParse(string value, out SparseRange range)
    {
        range = new SparseRange();
        foreach (var part in (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bounds = part.Split(':');
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out var low) || !int.TryParse(bounds[^1], out var high) || low > high || low < 1 || high > 65535)
            {
                range = null;
                return false;
            }
            range.Ranges.Add((low, high));
        }
        return true;
    }
}

public class ImageBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    public System.Drawing.Rectangle ToRectangle() => new(X, Y, Width, Height);
}

public static class App
{
    /// <summary>The size of a PNG image file of the host's (relative to its working folder); empty when there is none.</summary>
    public static ImageBounds GetImageBounds(string resourceName)
    {
        if (!File.Exists(resourceName))
            return new ImageBounds();
        var header = new byte[24];
        using (var file = File.OpenRead(resourceName))
            file.ReadExactly(header);
        return new ImageBounds { Width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), Height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)) };
    }
}

public static class SelectionSources
{
    public static IEnumerable<string> IPSelectionSource() => Addresses(AddressFamily.InterNetwork);

    public static IEnumerable<string> IPSelectionSourcev6() => Addresses(AddressFamily.InterNetwork).Concat(Addresses(AddressFamily.InterNetworkV6));

    private static IEnumerable<string> Addresses(AddressFamily family)
        => NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == family).Select(a => a.Address.ToString());
}

public class MetricInfo
{
    public int RawValue { get; set; }
    public int MaxValue { get; set; }
    public string Units { get; set; }
}

public class MetricsInfoPacket
{
    public Dictionary<string, MetricInfo> Metrics { get; set; }
    public Guid InstanceID { get; set; }
    public ApplicationState State { get; set; }
}

/// <summary>A UDP listener on 127.0.0.1: each datagram holding a JSON MetricsInfoPacket raises MetricsReceived.</summary>
public class MetricsServer(int port)
{
    public event EventHandler<EventArgs<MetricsInfoPacket>> MetricsReceived;

    public void Start()
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }
        catch (SocketException e)
        {
            Utilities.DefaultLogger.Error($"The metrics server cannot listen on UDP port {port}: {e.Message}");
            return;
        }
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            var datagram = udp.Receive(ref from);
            MetricsInfoPacket packet;
            try
            {
                packet = JsonConvert.DeserializeObject<MetricsInfoPacket>(System.Text.Encoding.UTF8.GetString(datagram));
            }
            catch (JsonException)
            {
                continue;
            }
            MetricsReceived?.Invoke(this, new EventArgs<MetricsInfoPacket>(packet));
        }
    }
}
