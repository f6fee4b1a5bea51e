using ModuleShared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ADSModule
{
	/// <summary>
	/// Mirrors the remote's running tasks into the local task list over one websocket at a time,
	/// relays its notifications to local users, and reconnects by itself after a drop but never
	/// after Disconnect() or Dispose().
	/// </summary>
	public class RemoteTasksMonitor : IDisposable
	{
		private readonly AMPAPI.RemoteInstance Remote;
		private readonly IRunningTasksManager Tasks;
		private readonly Guid GroupId;
		private readonly Func<Guid, Task> updateSingle;
		private readonly Action<object, EventArgs<MetricsInfoPacket>> metricsCallback;
		private readonly string permission;
		private readonly RemoteADSInstance? remoteInstance;
		private readonly Action<RemoteADSInstance, InstanceManagerPlugin.InstanceSummary>? deltaCallback;

		private ClientWebSocket WebSocketClient;

		// Set by Disconnect() so the receive loop can tell a deliberate close from a drop.
		private volatile bool Disconnecting = false;

		// Serialises connection lifecycle across connect/reconnect/dispose - without this,
		// an abort or dispose that lands while a (re)connect is mid-flight can slip the
		// freshly created socket past us and leave a connection running forever.
		private readonly SemaphoreSlim semaphore = new(1, 1);
		/// <summary>
		/// lifetimeCts ends only with Dispose. connectionCts covers one connection: Disconnect
		/// cancels it, and the next Connect replaces it with one linked to lifetimeCts.
		/// </summary>
		private readonly CancellationTokenSource lifetimeCts = new();
		private CancellationTokenSource connectionCts = new();

		// Caps how large a single inbound websocket message can grow.
		private const int MaxMessageSize = 8 * 1024 * 1024;

		/// <summary>
		/// RemoteTasks holds live mirrored tasks by remote id. EndedTasks keeps each terminal copy
		/// for about five minutes. Waiters holds one completion source per id.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, RunningTask> RemoteTasks = new();
		private readonly ConcurrentDictionary<Guid, RunningTask> EndedTasks = new();
		private readonly ConcurrentDictionary<Guid, TaskCompletionSource<RunningTask?>> Waiters = new();
		private bool disposedValue;

		public RemoteTasksMonitor(AMPAPI.RemoteInstance Remote, IRunningTasksManager Tasks, ILogger Log, string DisplayName,
			Guid groupId, IPluginMessagePusher messages, Func<Guid, Task> updateSingle, Action<object, EventArgs<MetricsInfoPacket>> metricsCallback,
			RemoteADSInstance? remoteInstance = null, Action<RemoteADSInstance, InstanceManagerPlugin.InstanceSummary>? deltaCallback = null)
		{
			this.Remote = Remote;
			this.Tasks = Tasks;
			GroupId = groupId;
			this.updateSingle = updateSingle;
			this.metricsCallback = metricsCallback;
			// Gates the refreshgroup push, e.g. "Instances.<groupId>.Manage".
			permission = $"Instances.{groupId}.Manage";
			this.remoteInstance = remoteInstance;
			this.deltaCallback = deltaCallback;
			WebSocketClient = new ClientWebSocket();
			this.Log = Log;
			Messages = messages;
			this.DisplayName = DisplayName;
		}

		// A remote that never runs ADS legitimately times out on every subscribe. Routine
		// while it boots or waits for its ADS instance to come up, so it gets logged quietly;
		// only ADS actually answering and then refusing is worth surfacing. Logs that warning
		// once, then drops to Debug for as long as the failure repeats.
		internal static bool ShouldWarnWebsocketFailure(RemoteADSInstance? remote)
		{
			if (remote == null)
				return true;
			if (remote.WebsocketFailureLogged)
				return false;
			remote.WebsocketFailureLogged = true;
			return true;
		}

		public event EventHandler<EventArgs<RunningTask>>? RemoteTaskAdded;
		public event EventHandler<EventArgs<RunningTask>>? RemoteTaskRemoved;
		public event EventHandler<EventArgs<RunningTask>>? RemoteTaskUpdated;
		public bool IsConnected => WebSocketClient?.State == WebSocketState.Open;

		public void Disconnect()
		{
			// Set before the abort so the receive loop, which fails as soon as the socket is
			// aborted, sees a deliberate close and does not reconnect.
			Disconnecting = true;
			var socket = WebSocketClient;
			try
			{
				connectionCts?.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
			// An abort, not a graceful close - a websocket mid-handshake cannot
			// complete CloseAsync.
			if (socket != null && socket.State != WebSocketState.Closed)
				socket.Abort();
		}

		public async Task Connect()
		{
			try
			{
				// Fails once Dispose has cancelled or disposed the lifetime token, so a late
				// Connect or Reconnect just returns.
				await semaphore.WaitAsync(lifetimeCts.Token).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is ObjectDisposedException || ex is OperationCanceledException)
			{
				return;
			}

			ClientWebSocket? socket;
			CancellationToken cancellationToken;
			try
			{
				// Checked under the semaphore, so a Dispose that ran while this call was waiting
				// stops it here.
				if (disposedValue)
					return;

				// A previous Disconnect cancelled the connection token; start a fresh one.
				if (connectionCts.IsCancellationRequested)
				{
					connectionCts.Dispose();
					connectionCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token);
				}

				cancellationToken = connectionCts.Token;

				if (WebSocketClient.State == WebSocketState.Open || WebSocketClient.State == WebSocketState.Connecting)
				{
					Log.Warning($"Tried to re-open remote websocket sync for {DisplayName} but it's already running...");
					return;
				}

				// A remote that is logged out (credentials lapsed, config changed, re-login in
				// flight) arrives here with no token. Wait for re-authentication to bring the
				// monitor back instead of subscribing anyway.
				if (string.IsNullOrEmpty(Remote.LoginToken))
				{
					Log.Debug($"No login token for {DisplayName} - websocket sync deferred until re-authentication.");
					return;
				}

				var builder = new UriBuilder(Remote.BaseURI.Scheme == "http" ? "ws" : "wss",
					Remote.BaseURI.Host,
					Remote.BaseURI.Port,
					"/stream/" + Remote.LoginToken);

				// A ClientWebSocket can only connect once, so each attempt needs a new one.
				WebSocketClient?.Dispose();
				WebSocketClient = new ClientWebSocket();
				socket = WebSocketClient;
				// A deliberate disconnect has been undone by a reconnect - any close
				// after this point is a drop again.
				Disconnecting = false;

				socket.Options.SetRequestHeader("Origin", $"{Remote.BaseURI.Scheme}://{Remote.BaseURI.Host}:{Remote.BaseURI.Port}");
				socket.Options.SetRequestHeader("Sec-WebSocket-Extensions", "client_max_window_bits");
				socket.Options.SetRequestHeader("Pragma", "no-cache");
				socket.Options.SetRequestHeader("Cache-Control", "no-cache");
				try
				{
					await socket.ConnectAsync(builder.Uri, cancellationToken).ConfigureAwait(false);
					Log.Debug($"Connected to remote websockets for {DisplayName}, notification sync available.");
					// Fresh socket, fresh failure window - a later genuine failure gets a
					// warning of its own rather than being folded into this one.
					if (remoteInstance != null)
						remoteInstance.WebsocketFailureLogged = false;
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (Exception ex)
				{
					var failure = $"Failed to connect remote websockets for {DisplayName} (state {socket.State}), notification sync not available.";
					if (ShouldWarnWebsocketFailure(remoteInstance))
						Log.Warning(failure);
					else
						Log.Debug(failure);
					Log.WriteExceptionDebug(ex);
					return;
				}
			}
			finally
			{
				// Held only during setup. The receive loop lasts as long as the connection, and
				// holding the semaphore would block every other Connect until then.
				semaphore.Release();
			}

			// Uses the local socket, so the loop keeps reading its own connection even if the
			// field is replaced.
			await ReceiveLoop(socket, cancellationToken).ConfigureAwait(false);
		}

		private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken cancellationToken)
		{
			// Frames arrive in chunks of up to 64 KiB and are joined in messageBuffer until
			// EndOfMessage.
			var buffer = WebSocket.CreateClientBuffer(64 * 1024, 64 * 1024);
			using var messageBuffer = new System.IO.MemoryStream();
			try
			{
				while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
				{
					var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);

					if (result.MessageType == WebSocketMessageType.Close)
					{
						Log.Debug($"Remote '{DisplayName}' closed the notification sync connection.");
						break;
					}

					await messageBuffer.WriteAsync(buffer.AsMemory(0, result.Count), cancellationToken).ConfigureAwait(false);

					// Checked after every frame, so the buffer grows to at most 8 MiB plus one 64
					// KiB frame before the link is dropped.
					if (messageBuffer.Length > MaxMessageSize)
					{
						Log.Warning($"Notification sync message from '{DisplayName}' exceeded {MaxMessageSize} bytes, dropping the connection.");
						break;
					}

					if (!result.EndOfMessage)
						continue;

					// GetBuffer avoids a copy, but its array can be longer than the data, so the
					// length must bound the read.
					var data = Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);
					// Keeps the capacity for the next message.
					messageBuffer.SetLength(0);

					if (string.IsNullOrWhiteSpace(data))
						continue;

					try
					{
						// A message that fails to process is logged and skipped without dropping
						// the connection.
						ProcessMessage(data);
					}
					catch (Exception msgEx)
					{
						Log.Debug($"Failed to process websocket message from '{DisplayName}': {msgEx.Message}");
						Log.WriteExceptionDebug(msgEx);
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Reconnecting or disconnecting - expected.
			}
			catch (Exception ex)
			{
				if (!Disconnecting)
					Log.Debug($"Remote websocket sync for {DisplayName} dropped: {ex.Message}");
			}

			await CloseSocketQuietly(socket).ConfigureAwait(false);

			// Only reconnect if the socket dropped on its own. A deliberate Disconnect()
			// would otherwise open a brand-new socket that nobody holds a reference to.
			bool intentional = Disconnecting;
			Disconnecting = false;
			if (!intentional && !cancellationToken.IsCancellationRequested && !disposedValue)
				_ = Reconnect();
		}

		private static async Task CloseSocketQuietly(ClientWebSocket? socket)
		{
			if (socket == null)
				return;
			try
			{
				if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
				{
					// Bounds the close handshake at 5 seconds so a silent remote cannot stall the
					// reconnect.
					using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
					await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", closeTimeout.Token).ConfigureAwait(false);
				}
				else if (socket.State != WebSocketState.Closed)
					socket.Abort();
			}
			catch
			{
				// Already gone - nothing useful to do with a close failure.
			}
		}

		private async Task Reconnect()
		{
			CancellationToken cancellationToken;
			try
			{
				// Dispose may already have disposed connectionCts. Reading its token then throws,
				// which means stop.
				cancellationToken = connectionCts.Token;
			}
			catch (ObjectDisposedException)
			{
				return;
			}

			try
			{
				// About 2 seconds between retries, so a remote that keeps refusing is retried at
				// most every ~2 s plus connect time.
				await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// The monitor is being torn down - do not reconnect.
				return;
			}

			// Runs even if the checks below then stop the reconnect. Tasks mirrored from the lost
			// link are dropped, and their waiters get null.
			ClearRemoteTasks();
			if (Disconnecting || cancellationToken.IsCancellationRequested || disposedValue)
				return;

			try
			{
				await Connect().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.WriteExceptionDebug(ex);
			}
		}

		private void ClearRemoteTasks()
		{
			RemoteTasks.ForEach(kvp => Tasks.RemoveTask(kvp.Value));
			RemoteTasks.Clear();
			ReleaseWaiters();
		}

		/// <summary>
		/// Suspended and Aborted count as ending, the same as Completed, Failed and Cancelled.
		/// </summary>
		private static bool IsEndState(TaskState state)
			=> state is TaskState.Completed or TaskState.Failed or TaskState.Cancelled or TaskState.Suspended or TaskState.Aborted;

		/// <summary>
		/// Releases any WaitForEnd callers blocked on this monitor; they observe a null result, which
		/// a caller (such as the backup workflow) treats as "lost touch", and then proceeds rather
		/// than hanging indefinitely.
		/// </summary>
		private void ReleaseWaiters()
		{
			foreach (var id in Waiters.Keys)
			{
				// Removing before completing means each waiter is completed by only one path,
				// either here or in AddUpdateTask.
				if (Waiters.TryRemove(id, out var waiter))
					waiter.TrySetResult(null);
			}
		}

		/// <summary>
		/// Waits (up to <paramref name="timeout"/>) for a task we started here to reach a terminal
		/// state on this monitor, returning its close result. On timeout, or if monitoring is
		/// disabled, lost, or the monitor torn down, this returns null rather than hanging - a
		/// caller gating a follow-up step on the result (e.g. backup restore) then proceeds and
		/// logs, instead of blocking forever on a remote that has stopped reporting.
		/// </summary>
		public async Task<ActionResult?> WaitForEnd(Guid id, TimeSpan timeout)
		{
			if (!IsConnected || disposedValue)
				return null;

			// Callers waiting on the same id share one source. Asynchronous continuations keep the
			// awaiting code from running inline inside ProcessMessage's lock.
			var waiter = Waiters.GetOrAdd(id, _ => new TaskCompletionSource<RunningTask?>(TaskCreationOptions.RunContinuationsAsynchronously));

			// Checked after the waiter is registered. A task that ends between the two steps is
			// then caught either here or by AddUpdateTask, and never missed by both.
			if (EndedTasks.TryGetValue(id, out var already))
				waiter.TrySetResult(already);

			RunningTask? ended;
			try
			{
				ended = await waiter.Task.WaitAsync(timeout).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				Log.Warning($"Task {id} on {DisplayName} didn't finish within {timeout.TotalMinutes:0} minutes; no longer waiting for it.");
				return null;
			}
			finally
			{
				Waiters.TryRemove(id, out _);
			}

			if (ended == null)
				return null;

			// The failure text falls back from Reason to StateMessage to the end state itself.
			return ended.State == TaskState.Completed
				? ActionResult.Success
				: ActionResult.FailureReason(((ActionResult)ended).Reason ?? ended.StateMessage ?? $"The task ended as {ended.State} on {DisplayName}.");
		}

		public ILogger Log { get; }

		public IPluginMessagePusher Messages { get; }

		public string DisplayName { get; }

		/// <summary>
		/// Apply an InstanceUpdateMessage delta to the local proxy for this remote instance so
		/// controller-side sessions cached on this proxy refresh on next read.
		/// </summary>
		public void ApplyInstanceDelta(InstanceUpdateMessage delta)
		{
			if (remoteInstance == null)
				return;

			if (deltaCallback != null)
			{
				// When a callback is given, it replaces the local apply, and LastPushUpdate is not
				// stamped.
				deltaCallback(remoteInstance, delta.Instance);
				return;
			}

			lock (remoteInstance.RemoteIM?.Instances ?? Array.Empty<InstanceManagerPlugin.AMPInstanceBase>())
			{
				// Re-stamp the push time so cached copies know the remote already pushed fresh data.
				remoteInstance.ApplyInstanceDelta(delta.Instance);
				remoteInstance.LastPushUpdate = DateTime.UtcNow;
			}
		}

		private void ProcessMessage(string data)
		{
			// All changes to mirrored tasks made from messages happen under this lock.
			lock (RemoteTasks)
			{
				JObject json;
				try
				{
					json = JObject.Parse(data);
				}
				catch
				{
					return;
				}
				var src = json["Source"]?.Value<string>();
				var parameters = json["Parameters"];
				// Lowercased so that, for example, "consoleEntry" and
				// "permissionsNodeCacheInvalidated" match the cases below.
				var msg = json["Message"]?.Value<string>()?.ToLowerInvariant();
				if (string.IsNullOrEmpty(msg))
					return;

				Log.Debug($"WebSocket message received from remote '{DisplayName}' ({GroupId}): {msg}");

				// These messages aren't meaningful without a payload.
				if (parameters == null && msg is
					"refreshtask" or "removetask" or "metrics" or
					"instupdate" or "instdelete")
					return;

				switch (msg)
				{
					case "refreshtask":
						{
							Log.Debug($"  -> refreshtask from '{DisplayName}'");
							var task = parameters!.ToObject<RunningTask>()!;
							// We don't want to re-propagate the task change back to the remote - that causes problems
							if (task.DontPropagate)
								break;
							AddUpdateTask(task);
							break;
						}

					case "removetask":
						Log.Debug($"  -> removetask from '{DisplayName}'");
						if (!Guid.TryParse(parameters!.Value<string?>(), out var id))
							break;
						RemoveTask(id);
						break;
					case "metrics":
						Log.Debug($"  -> metrics from '{DisplayName}'");
						// Only metrics whose Source is "ADSModule" are relayed.
						if (src != nameof(ADSModule))
							break;
						var packet = parameters!.ToObject<MetricsInfoPacket>()!;
						metricsCallback?.Invoke(this, new EventArgs<MetricsInfoPacket>(packet));
						break;
					case "consoleentry":
						Log.Debug($"  -> consoleEntry from '{DisplayName}' (not implemented)");
						break;

					case "refresh":
					case "refreshgroup":
						Log.Debug($"  -> refresh/refreshgroup from '{DisplayName}'");
						UpdateGroup();
						Messages.Push("refreshgroup", GroupId, permission: permission);
						break;

					case "instupdate":
						{
							Log.Debug($"  -> instupdate from '{DisplayName}'");
							var delta = parameters!.ToObject<InstanceUpdateMessage>()!;
							ApplyInstanceDelta(delta);
							// Each update is pushed only to users who may manage that instance,
							// not the whole group.
							var instPermission = $"Instances.{delta.Instance.InstanceID}.Manage";
							Messages.Push("instupdate", delta, permission: instPermission);
							break;
						}
					case "instdelete":
						Log.Debug($"  -> instdelete from '{DisplayName}'");
						UpdateGroup();
						var instId = parameters!.ToObject<Guid>();
						var instDeletePermission = $"Instances.{instId}.Manage";
						Messages.Push("instdelete", instId, permission: instDeletePermission);
						break;

					case "permissionsnodecacheinvalidated":
						Log.Debug($"  -> permissionsNodeCacheInvalidated from '{DisplayName}'");
						UpdateGroup();
						break;
				}
				// Runs after every message, even an unknown one. A task not refreshed for over 30
				// s is removed, e.g. one last refreshed 31 s ago goes at the next message.
				RemoveDefunctTasks();
			}
		}

		private void UpdateGroup()
		{
			// Fire-and-forget group metadata refresh - we don't need the Task back in
			// the caller. Logged on failure so we don't swallow DB / network errors.
			updateSingle(GroupId).ContinueWith(
				t => Log.Debug($"Group update for '{DisplayName}' failed: {t.Exception?.GetBaseException().Message}"),
				CancellationToken.None,
				TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}

		private void RemoveTask(Guid ToRemove)
		{
			if (RemoteTasks.TryGetValue(ToRemove, out var Task))
			{
				var _task = Task;
				// A task that the remote already ended keeps that state and reason; any other is
				// ended as Completed.
				bool ended = IsEndState(_task.State);
				_task.End(ended ? _task.State : TaskState.Completed, ended ? ((ActionResult)_task).Reason : "");
				// Can fail if ClearRemoteTasks removed the entry in between.
				if (RemoteTasks.TryRemove(ToRemove, out _))
				{
					Tasks.RemoveTask(_task);
					RemoteTaskRemoved?.Invoke(this, new EventArgs<RunningTask>(_task));
					UpdateGroup();
				}
				else
					Log.Warning($"Failed to remove task {ToRemove} from remote tasks list.");
			}
		}

		private void RemoveDefunctTasks()
		{
			DateTime DeleteBefore = DateTime.UtcNow.AddSeconds(-30);
			RemoteTasks.Where(kvp => kvp.Value.LastUpdateReceived < DeleteBefore)
				.Select(kvp => kvp.Key)
				.ToList()
				.ForEach(RemoveTask);
			DateTime ForgetBefore = DateTime.UtcNow.AddMinutes(-5);
			foreach (var kvp in EndedTasks.Where(kvp => kvp.Value.LastUpdateReceived < ForgetBefore))
				EndedTasks.TryRemove(kvp.Key, out _);
		}

		private void AddUpdateTask(RunningTask Task)
		{
			// Guid.Empty cannot be a task key, so such updates are ignored.
			if (Task.Id.Equals(Guid.Empty))
				return;

			bool Existed = RemoteTasks.ContainsKey(Task.Id);
			// The local task takes the remote id, so Get, RemoveTask and WaitForEnd all look up
			// the same key.
			var _task = RemoteTasks.GetOrAdd(Task.Id, (id) => Tasks.CreateTask(Task.Name, Task.Description, isImportant: false, isModal: false, isLongRunning: false, id: id));

			// Rebuilt from the remote name each time, so the prefix never piles up.
			_task.Name = "(Remote on " + DisplayName + ") " + Task.Name;
			_task.Description = Task.Description;
			_task.IsIndeterminate = Task.IsIndeterminate;
			_task.Speed = Task.Speed;
			_task.HideFromUI = Task.HideFromUI;
			_task.StateMessage = Task.StateMessage;
			((ActionResult)_task).Reason = ((ActionResult)Task).Reason;
			_task.LastUpdateReceived = DateTime.UtcNow;
			_task.RemoteInstanceId = GroupId;

			_task.ProgressPercent = Task.ProgressPercent;
			_task.State = Task.State;
			_task.PushUpdates(false);

			EventHandler<EventArgs<RunningTask>>? handle = Existed ? RemoteTaskUpdated : RemoteTaskAdded;
			handle?.Invoke(this, new EventArgs<RunningTask>(_task));

			// Remember how tasks that reach a terminal state ended, so a WaitForEnd caller that starts
			// waiting after a very short task already finished still observes the result.
			if (IsEndState(Task.State))
			{
				// Stamps the incoming copy, so its five-minute retention in EndedTasks starts now.
				Task.LastUpdateReceived = DateTime.UtcNow;
				EndedTasks[Task.Id] = Task;
				if (Waiters.TryRemove(Task.Id, out var waiter))
					waiter.TrySetResult(Task);
			}
		}

		/// <summary>
		/// Polls once a second. With the default of 10 that means up to 10 lookups and about 10 s.
		/// A MaxAttempts of 0 or less still does one lookup and one wait.
		/// </summary>
		public async Task<RunningTask?> Associate(RunningTask Source, int MaxAttempts = 10, CancellationToken cancellationToken = default)
		{
			// Caller-supplied cancellation and lifetime cancellation; either ends the wait.
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeCts.Token);
			RunningTask? result;
			int attempts = 0;
			do
			{
				result = Get(Source.Id);
				if (result == null)
				{
					attempts += 1;
					try
					{
						await Task.Delay(1000, linked.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						return null;
					}
				}
			} while (result == null && attempts < MaxAttempts);
			return result;
		}

		public RunningTask? Get(Guid id)
		{
			return RemoteTasks.ValueOrDefault(id);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				// Set first so the receive loop and Reconnect see it and do not start a new
				// connection.
				disposedValue = true;
				// Release any WaitForEnd callers first, so dispose never strands one waiting.
				ReleaseWaiters();
				if (disposing)
				{
					var socket = WebSocketClient;
					try
					{
						// Cancelling the lifetime first ends pending semaphore waits, Associate
						// delays and the linked connection token.
						lifetimeCts.Cancel();
					}
					catch (ObjectDisposedException)
					{
					}
					try
					{
						connectionCts?.Cancel();
					}
					catch (ObjectDisposedException)
					{
					}
					// Dispose is abrupt by design - the same path Disconnect takes.
					if (socket != null && socket.State != WebSocketState.Closed)
						socket.Abort();
					// Disposed only after every cancel and the abort, so nothing still running is
					// cancelled through a disposed source.
					socket?.Dispose();
					connectionCts?.Dispose();
					lifetimeCts?.Dispose();
					semaphore?.Dispose();
				}
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
