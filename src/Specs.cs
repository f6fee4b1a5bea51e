using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule.Specs
{
	/// <summary>
	/// The instance a template deployment created.
	/// </summary>
	public class TemplateCallbackInfo
	{
		public Guid InstanceId { get; set; }
		public string InstanceName { get; set; }
		public string FriendlyName { get; set; }
		public Guid TargetId { get; set; }
		public IEnumerable<EndpointInfo> Endpoints { get; set; }
	}

	/// <summary>
	/// The body of a template's signed deployment callback.
	/// </summary>
	public class CallbackPayload(TemplateCallbackInfo info, string secret)
	{
		public TemplateCallbackInfo Info { get; } = info;
		public string Secret { get; } = secret;
		public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
	}
}

namespace ADSModule.Controllers
{
	/// <summary>
	/// Tells clients how a task ended.
	/// </summary>
	public class TasksHub(IPluginMessagePusher messages)
	{
		public void SendTaskEndedNotification(TaskEndedEventArgs e) => messages.Push("taskended", e);
	}
}
