// Stand-in for the host program's library (ModuleShared): event argument types.
namespace ModuleShared;

public class EventArgs<T>(T data) : EventArgs
{
    public T Data { get; } = data;
}

public class CancelableEventArgs<T>(T data) : EventArgs
{
    public T Data { get; } = data;
    public bool Cancel { get; set; }
}

public class ApplicationStateChangeEventArgs(ApplicationState oldState, ApplicationState newState) : EventArgs
{
    public ApplicationState OldState { get; } = oldState;
    public ApplicationState NewState { get; } = newState;
}

public class SettingModifiedEventArgs : EventArgs
{
    public string NodeName { get; set; }
}

public class ConsoleEntry
{
    public string Source { get; set; }
    public string Type { get; set; }
    public string Contents { get; set; }
    public DateTime Timestamp { get; set; }
}
