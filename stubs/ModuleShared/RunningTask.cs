// Stand-in for the host program's library (ModuleShared): running tasks and the task list.
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;

namespace ModuleShared;

public enum TaskState { Running, Completed, Failed, Cancelled, Suspended, Aborted, Faulted, Successful }

public class TaskEndedEventArgs : EventArgs
{
    public TaskState NewState { get; set; }
}

public class RunningTask : ActionResult
{
    private static readonly HttpClient http = new();
    private readonly TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource cancellation = new();

    public RunningTask()
    {
        Status = true;
        Finished = finished.Task;
        CancellationToken = cancellation.Token;
    }

    [JsonIgnore] internal IRunningTasksManager Manager { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    [JsonIgnore] public string TaskName { get => Name; set => Name = value; }
    public string Description { get; set; }
    public bool CancelPending { get; set; }
    public int ProgressPercent { get; set; }
    public bool IsIndeterminate { get; set; }
    public object Speed { get; set; }
    public bool HideFromUI { get; set; }
    public string StateMessage { get; set; }
    public DateTime LastUpdateReceived { get; set; }
    public Guid RemoteInstanceId { get; set; }
    public TaskState State { get; set; }
    public bool DontPropagate { get; set; }
    public DateTime? EndTime { get; set; }
    [JsonIgnore] public CancellationToken CancellationToken { get; set; }
    public Guid RelatedInstance { get; set; }
    [JsonIgnore] public RunningTask ParentTask { get; set; }
    [JsonIgnore] public Task Finished { get; set; }
    public object StateObject { get; set; }
    [JsonIgnore] public Exception Exception { get; set; }

    public event EventHandler<EventArgs> OnCancel;
    public event EventHandler<TaskEndedEventArgs> TaskEnded;
    public event EventHandler<string> TaskCancelled;

    public static RunningTask Failure => FailureReason("The task could not be started.");

    public static RunningTask FailureReason(string reason)
    {
        var task = new RunningTask { Status = false, Reason = reason, State = TaskState.Failed, EndTime = DateTime.UtcNow };
        task.finished.TrySetResult();
        return task;
    }

    public void End(TaskState state, string message = null)
    {
        lock (finished)
        {
            if (EndTime.HasValue)
                return;
            State = state;
            EndTime = DateTime.UtcNow;
            Status = state is TaskState.Completed or TaskState.Successful;
            if (message != null)
                Reason = message;
        }
        PushUpdates();
        finished.TrySetResult();
        TaskEnded?.Invoke(this, new TaskEndedEventArgs { NewState = state });
        (Manager as RunningTasksManager)?.RemoveLater(this);
    }

    public void Cancel()
    {
        CancelPending = true;
        cancellation.Cancel();
        OnCancel?.Invoke(this, EventArgs.Empty);
        TaskCancelled?.Invoke(this, "Cancelled");
    }

    public void PushUpdates(bool propagate = true)
    {
        DontPropagate = !propagate;
        (Manager as RunningTasksManager)?.Messages?.Push("refreshtask", this);
    }

    public RunningTask RunAsync(Func<RunningTask, Task> work)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await work(this);
                End(TaskState.Completed);
            }
            catch (Exception e)
            {
                Exception = e;
                End(TaskState.Failed, e.Message);
            }
        });
        return this;
    }

    public void UpdateStatus(TaskState state, string message, string data)
    {
        State = state;
        StateMessage = message;
        if (Guid.TryParse(data, out var instance))
            RelatedInstance = instance;
        PushUpdates();
    }

    public void SetProgressMessage(string message)
    {
        StateMessage = message;
        PushUpdates();
    }

    public void SetProgress()
    {
        IsIndeterminate = true;
        PushUpdates();
    }

    public async Task<HttpResponseMessage> PerformHTTPRequestAsync(HttpMethod method, Uri url, Dictionary<string, string> headers, string body, string mimeType, string activityName)
    {
        StateMessage = activityName;
        using var request = new HttpRequestMessage(method, url);
        foreach (var header in headers ?? [])
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, mimeType);
        return await http.SendAsync(request, CancellationToken);
    }
}

public interface IRunningTasksManager
{
    RunningTask CreateTask(string name, string description, bool isImportant = false, bool isModal = false, bool isLongRunning = false, Guid? id = null, bool isRemote = false, bool hidden = false);
    RunningTask CreateTask(string name, string description, Func<Task> work);
    RunningTask RunAsync(string name, string description, bool isImportant, bool isModal, Guid? id, bool isLongRunning, bool isRemote, Func<RunningTask, Task> work);
    void RemoveTask(RunningTask task);
}

/// <summary>The host's task list: End pushes "refreshtask"; an ended task is removed ("removetask") 5 seconds later.</summary>
public class RunningTasksManager(IPluginMessagePusher messages) : IRunningTasksManager
{
    private readonly ConcurrentDictionary<Guid, RunningTask> tasks = new();

    public IPluginMessagePusher Messages { get; } = messages;
    public IEnumerable<RunningTask> Tasks => tasks.Values;

    public RunningTask CreateTask(string name, string description, bool isImportant = false, bool isModal = false, bool isLongRunning = false, Guid? id = null, bool isRemote = false, bool hidden = false)
    {
        var task = new RunningTask { Id = id ?? Guid.NewGuid(), Name = name, Description = description, Manager = this, HideFromUI = hidden };
        tasks[task.Id] = task;
        task.PushUpdates();
        return task;
    }

    public RunningTask CreateTask(string name, string description, Func<Task> work)
        => CreateTask(name, description).RunAsync(_ => work());

    public RunningTask RunAsync(string name, string description, bool isImportant, bool isModal, Guid? id, bool isLongRunning, bool isRemote, Func<RunningTask, Task> work)
        => CreateTask(name, description, isImportant, isModal, isLongRunning, id, isRemote).RunAsync(work);

    internal void RemoveLater(RunningTask task) => _ = Task.Delay(5000).ContinueWith(_ => RemoveTask(task));

    public void RemoveTask(RunningTask task)
    {
        tasks.TryRemove(task.Id, out _);
        Messages?.Push("removetask", task.Id.ToString());
    }
}
