// Stand-in for the host program's library (ModuleShared): the message pusher sends each push to every
// client of the host's websocket as JSON {Source, Message, Parameters}.
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ModuleShared;

public interface IPluginMessagePusher
{
    void Push(string message, object parameters = null, MessageClass messageClass = MessageClass.Detailed, string permission = null, CommunicationTarget target = CommunicationTarget.Plugin);
}

public static class HostJson
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        Converters = [new StringEnumConverter()],
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };
}

public class MessagePusher(string source) : IPluginMessagePusher
{
    private readonly List<(WebSocket Socket, SemaphoreSlim Lock)> clients = [];

    public event EventHandler<(string Message, object Parameters, string Permission)> Pushed;

    public void AddClient(WebSocket socket)
    {
        lock (clients)
            clients.Add((socket, new SemaphoreSlim(1, 1)));
    }

    public void Push(string message, object parameters = null, MessageClass messageClass = MessageClass.Detailed, string permission = null, CommunicationTarget target = CommunicationTarget.Plugin)
    {
        Pushed?.Invoke(this, (message, parameters, permission));
        var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Source = source, Message = message, Parameters = parameters }, HostJson.Settings));
        List<(WebSocket Socket, SemaphoreSlim Lock)> open;
        lock (clients)
        {
            clients.RemoveAll(c => c.Socket.State is WebSocketState.Closed or WebSocketState.Aborted);
            open = [.. clients];
        }
        foreach (var (socket, sendLock) in open)
        {
            _ = Task.Run(async () =>
            {
                await sendLock.WaitAsync();
                try { await socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None); }
                catch { }
                finally { sendLock.Release(); }
            });
        }
    }
}
