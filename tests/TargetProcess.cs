/*
 * Runs the host program as a separate dotnet process on a free loopback port with its own temp
 * data folder, so tests can treat it as a remote target. StartAsync writes the identity and
 * settings files, lets the caller add more files, launches the process and polls its API until it
 * answers. Call posts JSON to the module's API route, and Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ADSModule.Tests;

/// <summary>A second host program, started as its own process on 127.0.0.1, to be a remote target.</summary>
internal sealed class TargetProcess : IDisposable
{
    /// <summary>
    /// One shared client serves every target, since each call carries a full URL.
    /// </summary>
    private static readonly HttpClient http = new();
    private readonly StringBuilder output = new();
    private Process process;

    public int Port { get; } = TestHost.FreePort();
    public Guid Id { get; } = Guid.NewGuid();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Output and error lines arrive on background threads, so both reads and appends lock the
    /// builder.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    public static async Task<TargetProcess> StartAsync(Action<string> prepare = null)
    {
        var target = new TargetProcess();
        Directory.CreateDirectory(target.Folder);
        File.WriteAllText(Path.Combine(target.Folder, "InstanceId.txt"), target.Id.ToString());
        File.WriteAllText(Path.Combine(target.Folder, "ADSModule.json"), "{\"Network\": {\"MetricsServerPort\": 0}, \"ADS\": {\"ConfigurationRepositories\": []}}");
        prepare?.Invoke(target.Folder);
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --urls http://127.0.0.1:{target.Port} --data \"{target.Folder}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        target.process = Process.Start(info)!;
        target.process.OutputDataReceived += (_, e) => { lock (target.output) target.output.AppendLine(e.Data); };
        target.process.ErrorDataReceived += (_, e) => { lock (target.output) target.output.AppendLine(e.Data); };
        target.process.BeginOutputReadLine();
        target.process.BeginErrorReadLine();
        // Blocking on Result inside the condition turns a refused connection into an
        // AggregateException, which counts as not ready yet; the wait gives up after 60 seconds.
        await TestHost.Until(() =>
        {
            try { return target.Call("GetInstanceStatuses").Result != null; }
            catch (AggregateException) { return false; }
        }, 60);
        return target;
    }

    public async Task<JToken> Call(string method, object args = null)
    {
        var response = await http.PostAsync($"http://127.0.0.1:{Port}/API/ADSModule/{method}", new StringContent(JObject.FromObject(args ?? new { }).ToString()));
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes of the dotnet process.
        process.Kill(true);
        process.WaitForExit();
    }
}
