/*
 * Helpers for the tests: they build a temp data folder with a settings file and an optional
 * instance list, start the host in-process, call its API methods with anonymous-object arguments,
 * read private fields, find a free port and poll for a condition. The assembly attribute turns off
 * parallel test runs.
 */
using Host;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ADSModule.Tests;

/// <summary>Starts the host program's composition in a new data folder, with no metrics port or repositories by default.</summary>
internal static class TestHost
{
    public static async Task<ModuleHost> StartAsync(object settings = null, Action<string> prepare = null, string folder = null)
    {
        folder ??= Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var config = JObject.FromObject(new { Network = new { MetricsServerPort = 0 }, ADS = new { ConfigurationRepositories = Array.Empty<string>() } });
        // Caller settings are merged over the defaults, so a test can set one key such as
        // ADS.AutostartInstances while the metrics port stays 0.
        config.Merge(JObject.FromObject(settings ?? new { }));
        File.WriteAllText(Path.Combine(folder, "ADSModule.json"), config.ToString());
        prepare?.Invoke(folder);
        return await ModuleHost.StartAsync(folder, 8080);
    }

    /// <summary>Writes an Instances.json holding these instances (each with a folder below the data folder's instances/).</summary>
    public static Action<string> WithInstances(params object[] instances) => folder =>
    {
        var list = JArray.FromObject(instances);
        foreach (JObject instance in list)
        {
            // Only missing fields are filled, since ??= keeps any value the caller gave; a test
            // can fix an InstanceID and look the instance up later.
            instance["InstanceID"] ??= Guid.NewGuid();
            instance["Module"] ??= "GenericModule";
            instance["AMPVersion"] ??= typeof(ModuleHost).Assembly.GetName().Version.ToString();
            // The default path needs InstanceName; without it the cast yields null and
            // Path.Combine throws.
            instance["Path"] ??= Path.Combine(folder, "instances", (string)instance["InstanceName"]);
            Directory.CreateDirectory((string)instance["Path"]);
        }
        Directory.CreateDirectory(Path.Combine(folder, "instances"));
        File.WriteAllText(Path.Combine(folder, "instances", "Instances.json"), list.ToString());
    };

    public static async Task<T> Call<T>(this ModuleHost host, string method, object args = null)
    {
        var (_, body) = await host.CallAsync(method, JObject.FromObject(args ?? new { }));
        // The body is cast directly, so T must match the runtime type the host returns, or an
        // InvalidCastException is thrown.
        return (T)body;
    }

    /// <summary>A private field of the module's own code, for tests that begin behind a check.</summary>
    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner);

    public static int FreePort()
    {
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 makes the OS pick a free port; the listener is disposed on return, so the port is
        // only likely, not certain, to stay free.
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // The condition is tested first, then every 100 ms; the assertion fails the test once the
        // deadline has passed.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
    }
}
