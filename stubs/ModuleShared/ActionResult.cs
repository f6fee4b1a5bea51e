// Stand-in for the host program's library (ModuleShared): the result types that web methods return.
using Newtonsoft.Json;

namespace ModuleShared;

public class RawString(string value)
{
    public string Value { get; } = value;
    public override string ToString() => Value;
}

public class ActionResult
{
    private string statusDetail;

    public bool Status { get; set; }
    public string Reason { get; set; }
    public string StatusDetail { get => statusDetail ?? Reason; set => statusDetail = value; }

    public static ActionResult Success => new() { Status = true };

    public static ActionResult FailureReason(string reason, string helpUrl = null, string code = null)
        => new() { Status = false, Reason = reason };

    public static ActionResult FailureReason(RawString reason) => FailureReason(reason.Value);
}

public class ActionResult<T> : ActionResult
{
    public T Result { get; set; }
    [JsonIgnore] public T Value { get => Result; set => Result = value; }

    public static new ActionResult<T> Success(T result) => new() { Status = true, Result = result };
    public static ActionResult<T> FailureReason(string reason) => new() { Status = false, Reason = reason };
    public static ActionResult<T> FromActionResult(ActionResult other)
        => new() { Status = other.Status, Reason = other.Reason, StatusDetail = other.StatusDetail };

    public static implicit operator ActionResult<T>(T value) => Success(value);
    public static implicit operator T(ActionResult<T> result) => result is null ? default : result.Result;
}
