using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule;

/// <summary>
/// How an application may run in a container. Any is 0, so a spec that names no policy reads as Any.
/// </summary>
[Flags]
public enum ContainerSupport
{
	Any = 0,
	Linux = 1,
	LinuxOnWindows = 2,
	Preferred = 4,
	Required = 8,
	Blocked = 16,
}

/// <summary>
/// An application that instances can be created from: a module, or a template of a configuration
/// repository.
/// </summary>
public class ApplicationSpec
{
	public Guid Id { get; set; }
	public string FriendlyName { get; set; }
	public string Description { get; set; }
	public string DisplayImageSource { get; set; }
	public string ModuleName { get; set; }
	public SupportedOS SupportedPlatforms { get; set; }
	public ContainerSupport ContainerSupport { get; set; }
	public string ContainerReason { get; set; }
	public string ExtraSetupStepsURI { get; set; }
	public string ResourceUsageInfo { get; set; }
	public Dictionary<string, string> Settings { get; set; } = [];
	public string Author { get; set; }
	public bool NoCommercialUsage { get; set; }
	public string DeprecatedReason { get; set; }
	public string Origin { get; set; }
	public bool IsMultiIPAware { get; set; }
	public string FileHash { get; set; }
	public List<string> BaseTemplateNames { get; set; } = [];

	/// <summary>
	/// Endpoint name to URI template, e.g. "Game" to "{IP}:{PORT}".
	/// </summary>
	public Dictionary<string, string> Endpoints { get; set; } = [];
}

/// <summary>
/// The fields a list of applications shows.
/// </summary>
public class ApplicationSpecSummary
{
	public Guid Id { get; set; }
	public string FriendlyName { get; set; }
	public string Description { get; set; }
	public string DisplayImageSource { get; set; }
	public string ModuleName { get; set; }
	public string Author { get; set; }
	public ContainerSupport ContainerSupport { get; set; }
	public string DeprecatedReason { get; set; }

	public static ApplicationSpecSummary FromSpec(ApplicationSpec spec) => new()
	{
		Id = spec.Id,
		FriendlyName = spec.FriendlyName,
		Description = spec.Description,
		DisplayImageSource = spec.DisplayImageSource,
		ModuleName = spec.ModuleName,
		Author = spec.Author,
		ContainerSupport = spec.ContainerSupport,
		DeprecatedReason = spec.DeprecatedReason,
	};
}

/// <summary>
/// Where a configuration repository is served from instead of GitHub.
/// </summary>
public class RepoMirror
{
	public string Owner { get; set; }
	public string Repo { get; set; }
	public string DefaultBranch { get; set; }
	public string GitUrl { get; set; }
	public string ZipUrl { get; set; }
}

public static class RepoMirrors
{
	const string MirrorsFile = "Plugins/ADSModule/RepoMirrors.json";

	/// <summary>
	/// The mirror of owner/repo in RepoMirrors.json, ignoring case; null when there is none or no file.
	/// </summary>
	public static RepoMirror Get(string owner, string repo) =>
		!File.Exists(MirrorsFile) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<List<RepoMirror>>(File.ReadAllText(MirrorsFile))?
			.FirstOrDefault(m => string.Equals(m.Owner, owner, StringComparison.OrdinalIgnoreCase) && string.Equals(m.Repo, repo, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The JSON posted to a deployment callback URL.
/// </summary>
public class DeploymentCallbackResponse
{
	public string Action { get; set; }
	public string Secret { get; set; }
	public bool Success { get; set; }
	public Guid? TargetId { get; set; }
	public Guid? InstanceId { get; set; }
	public string Endpoint { get; set; }
	public string EndpointURI { get; set; }
	public IEnumerable<EndpointInfo> Endpoints { get; set; }
	public string Tag { get; set; }
	public string PairingCode { get; set; }
	public DateTime? PairingCodeExpires { get; set; }
	public string SourceIp { get; set; }
	public DeploymentCallbackInstanceTargetInfo InstanceSourceTargetInfo { get; set; }

	public DeploymentCallbackResponse() { }

	public DeploymentCallbackResponse(string action, string secret, bool success, Guid? instanceId, string endpoint, string endpointURI, string tag, string pairingCode, DateTime? pairingCodeExpires, IEnumerable<EndpointInfo> endpoints, string sourceIp, DeploymentCallbackInstanceTargetInfo instanceSourceTargetInfo)
	{
		Action = action;
		Secret = secret;
		Success = success;
		InstanceId = instanceId;
		Endpoint = endpoint;
		EndpointURI = endpointURI;
		Tag = tag;
		PairingCode = pairingCode;
		PairingCodeExpires = pairingCodeExpires;
		Endpoints = endpoints;
		SourceIp = sourceIp;
		InstanceSourceTargetInfo = instanceSourceTargetInfo;
	}
}

public class DeploymentCallbackInstanceTargetInfo(IInstanceManager target)
{
	public string DisplayName { get; } = LocalInstanceManager.GetTargetDisplayName(target);
	public string HostAddress { get; } = target.HostIPAddress;
}
