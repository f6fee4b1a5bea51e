// Stand-in for the host panel program that loads the module: it makes the data folder its working
// folder, creates the host's services, starts the module, calls Tick every 10 seconds and serves
// the module's web methods, sign-in, settings and the websocket stream.
using System.Net.WebSockets;
using System.Reflection;
using ADSModule;
using ModuleShared;
using ModuleShared.PluginFeatures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Host;

public sealed class ModuleHost : IDisposable
{
    private static readonly JsonSerializer Json = JsonSerializer.Create(HostJson.Settings);
    private readonly HashSet<string> sessions = [];
    private Timer ticker;

    public Logger Log { get; } = new("ADSModule");
    public MessagePusher Messages { get; } = new("ADSModule");
    public RunningTasksManager Tasks { get; private set; }
    public AuthenticationProvider Auth { get; } = new();
    public AMPInstanceInfo Info { get; private set; }
    public SqliteDataStore Data { get; private set; }
    public ModuleMain Module { get; private set; }
    public IApplicationWrapper App { get; private set; }
    public WebMethodsBase Methods { get; private set; }

    public static async Task<ModuleHost> StartAsync(string dataFolder, int port)
    {
        Directory.CreateDirectory(dataFolder);
        Directory.SetCurrentDirectory(dataFolder);
        var plugin = Path.GetFullPath("Plugins/ADSModule");
        var shipped = Path.Combine(AppContext.BaseDirectory, "Plugins", "ADSModule");
        foreach (var file in Directory.EnumerateFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(plugin, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            if (!File.Exists(copy))
                File.Copy(file, copy);
        }
        Directory.CreateDirectory(Path.Combine(plugin, "DeploymentTemplates"));
        if (!File.Exists("InstanceId.txt"))
            File.WriteAllText("InstanceId.txt", Guid.NewGuid().ToString());

        var host = new ModuleHost();
        host.Tasks = new RunningTasksManager(host.Messages);
        host.Info = new AMPInstanceInfo(Guid.Parse(File.ReadAllText("InstanceId.txt")), port, typeof(ModuleHost).Assembly.GetName().Version, host.Auth);
        host.Data = new SqliteDataStore(Path.GetFullPath("ads.db"));
        host.Module = new ModuleMain(host.Log, new ConfigSerializer("ADSModule"), new PlatformInfo(), host.Tasks, new FeatureManager(), host.Messages,
            host.Data, host.Auth, host.Info, host.Auth, new CacheProvider<string, object>(), new UpdateHandler());
        (host.App, host.Methods) = await host.Module.InitAsync();
        await host.Module.PostInitAsync();
        host.ticker = new Timer(_ => host.Module.Tick(host, EventArgs.Empty), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        return host;
    }

    /// <summary>
    /// Calls the module's web method of that name (or else a scheduled task of the application
    /// wrapper or the module) with the named arguments, in any case. The answer is the result;
    /// null Body with status 200 means the method wrote the response itself.
    /// </summary>
    public async Task<(int Status, object Body)> CallAsync(string method, JObject args, HttpContext context = null)
    {
        var (owner, target) = Find(Methods, method, m => m.IsDefined(typeof(JSONMethodAttribute)) || m.IsDefined(typeof(AMPAPIAttribute)))
            ?? Find(App, method, m => m.IsDefined(typeof(ScheduleableTaskAttribute)))
            ?? Find(Module, method, m => m.IsDefined(typeof(ScheduleableTaskAttribute)))
            ?? (null, null);
        if (target == null)
            return (404, ActionResult.FailureReason($"No such method {method}"));
        if (target.GetCustomAttribute<RequiresFeaturesAttribute>() is { } features && !Info.HasFeature(features.Features))
            return (200, ActionResult.FailureReason($"This feature requires a licence with the {features.Features} feature."));

        Log.Debug($"API call ADSModule/{method}");
        var session = AmpSession.Current ??= NewSession(context);
        var values = target.GetParameters().Select(p =>
        {
            if (p.ParameterType == typeof(ModuleShared.Authentication.IWebSession)) return session;
            if (p.ParameterType == typeof(HttpContext)) return context;
            if (p.ParameterType == typeof(HttpRequest)) return context?.Request;
            var token = args.Properties().FirstOrDefault(a => a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))?.Value;
            if (token != null && token.Type != JTokenType.Null) return token.ToObject(p.ParameterType, Json);
            return p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
        }).ToArray();
        try
        {
            var result = target.Invoke(owner, values);
            if (result is Task task)
            {
                await task;
                result = target.ReturnType.IsGenericType ? target.ReturnType.GetProperty("Result")!.GetValue(task) : null;
            }
            return (200, result);
        }
        catch (Exception e)
        {
            var inner = e is TargetInvocationException { InnerException: { } cause } ? cause : e;
            Log.WriteException(inner);
            return (500, ActionResult.FailureReason(inner.Message));
        }
    }

    private static AdminSession NewSession(HttpContext context)
        => new(context?.TraceIdentifier ?? Guid.NewGuid().ToString(), context?.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1");

    private static (object, MethodInfo)? Find(object owner, string name, Func<MethodInfo, bool> exposed)
    {
        var method = owner?.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && exposed(m));
        return method == null ? null : (owner, method);
    }

    /// <summary>A known user with its password, or a sign-in token, opens a session.</summary>
    public async Task<object> Login(string username, string password, string token)
    {
        var user = await Auth.GetUserInfo(username);
        if (string.IsNullOrEmpty(token) && (user == null || user.Password != password))
            return new { success = false, resultReason = "Login failed: unknown user or wrong password." };
        var sessionId = Guid.NewGuid().ToString();
        lock (sessions)
            sessions.Add(sessionId);
        return new { success = true, sessionID = sessionId, instanceId = Info.InstanceId };
    }

    public ActionResult SetConfig(string node, string value) => node?.StartsWith("ADSModule.") == true
        ? Module.config.Set(node, value)
        : ActionResult.FailureReason($"No such setting {node}");

    /// <summary>The application wrapper's console entries newer than since (all when null).</summary>
    public IEnumerable<ConsoleEntry> GetConsoleEntries(DateTime? since) => ((IHasReadableConsole)App).GetEntriesSince(since);

    public static void MapRoutes(WebApplication app, ModuleHost host)
    {
        app.UseWebSockets();
        app.MapPost("/API/Core/Login", async (HttpContext context) =>
        {
            var args = await ReadArgs(context);
            await Write(context, 200, await host.Login(args.Value<string>("username"), args.Value<string>("password"), args.Value<string>("token")));
        });
        app.MapPost("/API/Core/SetConfig", async (HttpContext context) =>
        {
            var args = await ReadArgs(context);
            var value = args["value"];
            await Write(context, 200, host.SetConfig(args.Value<string>("node"), value?.Type == JTokenType.String ? value.Value<string>() : value?.ToString(Formatting.None)));
        });
        app.MapPost("/API/Core/GetConsoleEntries", async (HttpContext context) =>
            await Write(context, 200, host.GetConsoleEntries((await ReadArgs(context)).Value<DateTime?>("Since"))));
        app.MapPost("/API/ADSModule/{method}", async (HttpContext context, string method) =>
        {
            // The session is set here so that it holds while the answer is written as well.
            AmpSession.Current = NewSession(context);
            var (status, body) = await host.CallAsync(method, await ReadArgs(context), context);
            if (!context.Response.HasStarted && (body != null || status != 200 || context.Response.StatusCode == 200))
                await Write(context, status, body);
        });
        app.Map("/stream/{sessionID}", async (HttpContext context, string sessionID) =>
        {
            bool known;
            lock (host.sessions)
                known = host.sessions.Contains(sessionID);
            if (!context.WebSockets.IsWebSocketRequest || !known)
            {
                context.Response.StatusCode = known ? 400 : 403;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            host.Messages.AddClient(socket);
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        });
    }

    private static async Task<JObject> ReadArgs(HttpContext context)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(body) ? [] : JObject.Parse(body);
    }

    private static async Task Write(HttpContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(JsonConvert.SerializeObject(body, HostJson.Settings));
    }

    public void Dispose()
    {
        ticker?.Dispose();
        Module?.Dispose();
    }
}
