// Stand-in for the host program's library (ModuleShared): the logger writes console lines and raises MessageLogged.
namespace ModuleShared;

public class LogEventArgs : EventArgs
{
    public string Origin { get; set; }
    public string Level { get; set; }
    public string Message { get; set; }
    public DateTime Timestamp { get; set; }
}

public interface ILogger
{
    event EventHandler<LogEventArgs> MessageLogged;
    void Debug(string message);
    void Info(string message);
    void Info(string format, params object[] args);
    void Warning(string message);
    void Error(string message);
    void Error(string format, params object[] args);
    void Activity(string message);
    void ConsoleOutput(string message);
    void WriteException(Exception ex);
    void WriteExceptionDebug(Exception ex);
}

public class Logger(string origin) : ILogger
{
    public event EventHandler<LogEventArgs> MessageLogged;

    public void Debug(string message) => Write("Debug", message);
    public void Info(string message) => Write("Info", message);
    public void Info(string format, params object[] args) => Write("Info", string.Format(format, args));
    public void Warning(string message) => Write("Warning", message);
    public void Error(string message) => Write("Error", message);
    public void Error(string format, params object[] args) => Write("Error", string.Format(format, args));
    public void Activity(string message) => Write("Activity", message);
    public void ConsoleOutput(string message) => Write("Console", message);
    public void WriteException(Exception ex) => Write("Error", ex.ToString());
    public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString());

    private void Write(string level, string message)
    {
        var entry = new LogEventArgs { Origin = origin, Level = level, Message = message, Timestamp = DateTime.UtcNow };
        Console.WriteLine($"[{entry.Timestamp:HH:mm:ss}] [{origin}:{level}] {message}");
        MessageLogged?.Invoke(this, entry);
    }
}
