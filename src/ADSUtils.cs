using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule;

public static class ADSUtils
{
	/// <summary>
	/// Null when the target can take a deployment of the module, else the reason it cannot. Targets
	/// without a reported fitness are refused, as the caller orders the viable ones by its score.
	/// A target without a connection is deployed to through the local instance manager.
	/// </summary>
	public static string IsViableUnManagedDeployTarget(IADSInstance target, string module, SupportedOS platforms, List<string> requiredTags, Dictionary<string, string> extraProvisionSettings)
	{
		if (target.Disabled)
			return "The target is disabled.";
		if (target.State != RemoteInstanceState.Online)
			return $"The target is {target.State}.";
		if (!target.CanCreate)
			return "The target does not create instances.";
		var missingTag = requiredTags.FirstOrDefault(tag => !(target.Tags ?? []).Contains(tag, StringComparer.OrdinalIgnoreCase));
		if (missingTag != null)
			return $"The target does not have the tag {missingTag}.";
		// A target that has not reported its platform is not refused for it.
		if (target.Platform != null && (target.Platform.OS & platforms) == SupportedOS.None)
			return $"The target's platform ({target.Platform.OS}) does not run {module} ({platforms}).";
		if (target.Fitness == null)
			return "The target reported no provision fitness.";
		if (!target.Fitness.Available || target.Fitness.RemainingInstanceSlots <= 0)
			return "The target has no instance slots left.";
		if (extraProvisionSettings.ValueOrDefault("$$UseDocker").GetBool() && !target.CreatesInContainers)
			return "Containers were asked for, but the target does not create instances in containers.";
		return null;
	}
}
