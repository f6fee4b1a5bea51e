/*
 * Declares the ADS module's settings model. ADSConfig derives from SettingStore and holds five
 * SettingSectionStore sections: limits, new-instance defaults, ADS behaviour, networking and
 * community pages. Each section is created by its field initializer. Every public field of a
 * section is one setting, and its initializer is its default. Attributes such as WebSetting,
 * PlatformSpecific, RequiresFeatures, InlineAction and StoreEncrypted attach the metadata for each
 * setting: title, help text, platform or licence-feature requirements, and inline actions. Nested
 * enums supply the value sets for the enum-typed settings. The only logic is in initializers, such
 * as OverlayPath choosing a directory by operating system.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;

using InstanceManagerPlugin;

namespace ADSModule
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;
    using ModuleShared;

    /// <summary>
    /// Root of the settings tree. It holds no settings of its own, only Limits and the four section
    /// fields further down. Every setting is therefore reached as section.field, for example
    /// Network.MetricsServerPort.
    /// </summary>
    public class ADSConfig : SettingStore
    {
        /// <summary>
        /// Declared ahead of the nested types, but like the other section fields it is created by
        /// its initializer, so a freshly built ADSConfig never has a null section.
        /// </summary>
        public ServiceLimits Limits = new();

        /// <summary>
        /// All five section classes carry the same Description text and differ by
        /// SettingsGroupName. This one uses the same "Networking:lan" group name as the Networking
        /// section, although its two settings live on Limits.
        /// </summary>
        [Description("Instance Deployment")]
        [SettingsGroupName("Networking:lan")]
        public class ServiceLimits : SettingSectionStore
        {
            /// <summary>
            /// A count of instances, with "instances" passed as the unit string; the default allows
            /// 32.
            /// </summary>
            [WebSetting("Service Limit", $"The maximum number of instances that may exist within this ADS target", false, "", "", "", false, "", "instances")]
            public int InstanceLimit = 32;


            [WebSetting("Create Local Instances", "If disabled, this ADS instance will only pass provision requests to other ADS instances and never create instances locally.")]
            public bool CreateLocalInstances = true;
        }

        [Description("Instance Deployment")]
        [SettingsGroupName("Deployment Defaults:toggle_on")]
        public class NewInstanceDefaults : SettingSectionStore
        {
            [WebSetting("Create in Containers", "Creates all new instances inside Podman or Docker containers transparently. ")]
            public bool UseDocker = false;

            /// <summary>
            /// Automatic is the zero member of ContainerManagerType, so this initializer and
            /// default(ContainerManagerType) give the same value.
            /// </summary>
            [WebSetting("Container Manager", "Which container manager to use when starting instances in containers")]
            public ContainerManagerType ContainerManager = ContainerManagerType.Automatic;

            [WebSetting("Unlimited Container Image Pulls", "By default, container images are only pulled at most once per hour to avoid hitting registry rate limits. Enable this to always pull the latest image, ignoring the cooldown. May cause rate limiting if you start instances frequently.")]
            public bool UnlimitedContainerImagePulls = false;

            [PlatformSpecific(SupportedOS.Linux)]
            [WebSetting("Create Shared Instances", "Created instances use shared AMP core data rather than individual copies.", true)]
            public bool CreateAsShared = false;


            [WebSetting("Propagate Auth Server to Targets", "If enabled, the Default Auth Server URL will be copied to all targets when they are added to ADS")]
            public bool PropagateAuthServer = false;

            /// <summary>
            /// Gated on LicenceFeatures.Overlays, the same feature as OverlayPath below: this is
            /// the on/off switch and OverlayPath is the directory searched.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.Overlays)]
            [WebSetting("Use Overlays", "Whether or not to apply overlays to newly created instances on this target")]
            public bool UseOverlays = false;

            [WebSetting("Match ADS Version", "Newly created instances match the same version as this ADS instance when created.")]
            public bool MatchVersion = false;

            /// <summary>
            /// The trailing "Networking:lan" argument, also given to UPnPSync, matches the group
            /// name of the ServiceLimits and Networking sections. The field itself still belongs to
            /// NewInstanceDefaults.
            /// </summary>
            [WebSetting("Exclude New Instances From Firewall", "If enabled, new instances will not have their required ports added to the system firewall by default.", false, "", "", "", false, "", "", "", "Networking:lan")]
            public bool ExcludeFromFirewall = false;

            [PlatformSpecific(SupportedOS.Windows)]
            [WebSetting("UPnP Sync", "Whether or not new instances should be included in UPnP sync.", false, "", "", "", false, "", "", "", "Networking:lan")]
            public bool UPnPSync = false;


            /// <summary>
            /// Three attributes combine here: a Password input type with search keywords, an inline
            /// ReactivateLocalInstances action addressed to ADSModule, and StoreEncrypted(true) for
            /// how the value is kept.
            /// </summary>
            [WebSetting("Licence Key", "The licence key to use for newly created instances", false, "", "Password", "license,reactivate,activate,local,instances")]
            [InlineAction("ADSModule", "ReactivateLocalInstances", "Reactivate Local Instances", "", false)]
            [StoreEncrypted(true)]
            public string NewInstanceKey = "";

            /// <summary>
            /// The Uri is built from a constant literal each time a NewInstanceDefaults is
            /// constructed. Because the field is typed Uri, anything assigned must be a Uri object
            /// rather than raw text. The inline RunSetup action is attached beside it.
            /// </summary>
            [WebSetting("Default Auth Server", "The URL of the authentication server to be used by new instances", false, "", "", "rerun,re-run,run,setup")]
            [InlineAction("ADSModule", "RunSetup", "Re-run Setup", "", true)]
            public Uri DefaultAuthServerURL = new Uri("http://localhost:8080/");

            /// <summary>
            /// Keys follow the Plugin.Section.Setting node format shown in the placeholder, for
            /// example "Core.Monitoring.ShowDevInfo" from the help text, and each maps to its value
            /// as a string. Dictionary keys are unique, so each node can carry only one default
            /// value.
            /// </summary>
            [WebSetting("Default Settings", "Default settings to be applied to all new instances. You can find the Node for any given setting by turning on the [Show development information](setting:Core.Monitoring.ShowDevInfo) setting.")]
            [DictionaryExtendedInfo("Node", "Value", "Plugin.Section.Setting", "Value", false, "SettingNodes")]
            public Dictionary<string, string> DefaultSettings = new();


            /// <summary>
            /// Maps host path to container path. Because host paths are the keys, one host
            /// directory can bind to only one container path, while the same container path could
            /// appear under two host paths. The {{InstanceName}} and {{InstanceId}} tokens remain
            /// literal text in these strings; nothing in this class substitutes them.
            /// </summary>
            [WebSetting("Default Mount Bindings", "Default container mount bindings to be applied to all new instances when using containers. Use templates {{InstanceName}} or {{InstanceId}} to insert the instance name or ID into the path. It is recommended that the host and container path are the same where possible. The 'amp' user must have full read/write access to these paths on the host system.")]
            [DictionaryExtendedInfo("Host Path", "Container Path", "/path/on/host", "/path/in/container", false, "")]
            public Dictionary<string, string> DefaultMountBindings = new();


            [WebSetting("Default Release Stream", "Which release stream to use by default when creating or updating instances")]
            public AMPReleaseStreams DefaultReleaseStream = AMPReleaseStreams.StableRelease;


            [WebSetting("Propagate Repositories", "If enabled, the list of app repositories will be copied to all targets")]
            public bool PropogateRepos = true;

            /// <summary>
            /// Chosen by OperatingSystem.IsWindows() when the section object is constructed: the
            /// relative "overlays" on Windows, and an absolute path under the amp user's data
            /// directory elsewhere. Per the help text, deploying a module named minecraft would
            /// look for overlay-common.zip and overlay-minecraft.zip in this directory.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.Overlays)]
            [WebSetting("Overlay Path", "The directory ADS will search for instance overlays. It will search for both overlay-common.zip and overlay-{MODULE}.zip where MODULE is the module being deployed such as minecraft or generic. E.g. overlay-minecraft.zip", true)]
            public string OverlayPath = OperatingSystem.IsWindows() ? "overlays" : "/home/amp/.ampdata/overlays";
            
            [RequiresFeatures(LicenceFeatures.Templates)]
            [WebSetting("Overlay Manifest URL", "An URL with AMP Manifest metadata", false, "", "", "", false, "https://example.com/overlaymanifest.json")]
            public string OverlayManifestURL = "";
            
            [WebSetting("Apply Defaults to Template Instances", "Whether the Default Settings are applied to instances created by template deployments.")]
            public bool ApplyToNewInstances = true;

            [WebSetting("Default Post-create Action", "What should the application do by default in newly created instances.")]
            public PostCreateAppActions DefaultPostCreate = PostCreateAppActions.UpdateAndStartOnce;
        }

        /// <summary>
        /// Only plain string and boolean settings with fixed defaults. For the URL fields, the
        /// example text passed to WebSetting and the field's initial value are separate strings, so
        /// changing one does not change the other.
        /// </summary>
        [Description("Instance Deployment")]
        [SettingsGroupName("Community Pages:public")]
        public class CommunitySettings : SettingSectionStore
        {
            [WebSetting("Enable Community Pages", "Whether or not to enable the community pages feature. This allows users to share their instances with others.")]
            public bool EnableCommunityPages = true;

            [WebSetting("Default Community Display Name", "The name to display for the community pages if not specified for a given instance")]
            public string CommunityDisplayName = "My Gaming Community";

            [WebSetting("Default Community URL", "The URL to use for the community pages if not specified for the instance", false, "", "", "", false, "https://example.com/community")]
            public string CommunityURL = "https://caldanix.com/AMP";

            [WebSetting("Default Community Discord", "A link to a Discord invite to join a community discord server if not specified for a given instance", false, "", "", "", false, "https://discord.gg/1234567")]
            public string DiscordURL = "https://discord.gg/caldanix";

            [WebSetting("Geographic Location", "The geographic location of this ADS instance. Only used for display purposes")]
            public string GeographicLocation = "Earth";
        }

        [Description("Instance Deployment")]
        [SettingsGroupName("Networking:lan")]
        public class Networking : SettingSectionStore
        {
            /// <summary>
            /// Offered values come from SelectionSources through StringSelectionSource, but the
            /// field stays a plain string, so nothing in this class checks a stored value against
            /// that list.
            /// </summary>
            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSourcev6), false, false)]
            [WebSetting("Default AMP IP Binding", "Which IP address new AMP instances should use by default.", false, "", "IPAddress")]
            public string DefaultIPBinding = "0.0.0.0";

            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource), false, false)]
            [WebSetting("Default Application IP Binding", "Which IP address applications deployed by AMP should use by default.", false, "", "IPAddress")]
            public string DefaultAppIPBinding = "0.0.0.0";

            [WebSetting("Default Advertised Connection Address", "Default host or domain (no port) shown to players as the connection address for new instances - each instance appends its own game port automatically. Use your domain or public IP, e.g. play.example.com or 1.2.3.4. Leave blank to fall back to the address used to reach AMP. A per-instance Advertised Connection Address overrides this and may include a port for NAT/proxy port remaps.", false, "", "", "", false, "play.example.com or 1.2.3.4")]
            public string DefaultAdvertisedAddress = "";

            /// <summary>
            /// Each entry is written "lower:upper". The single default "1024:65535" spans 65535 −
            /// 1024 + 1 = 64512 ports. Entries are strings, so this class neither parses nor
            /// validates the bounds.
            /// </summary>
            [WebSetting("Application Port Ranges", "List of ports that can be used by AMP and application servers. Specify port ranges by separating the upper and lower bounds using a colon (e.g. 25565:25665). These ports must not be used by other services outside of AMP.")]
            public List<string> AppPortInclusions = [ "1024:65535" ];


            [WebSetting("IP Address Pool", "List of IP addresses that AMP should be aware of when provisioning instances.")]
            public List<string> IPAddressList = new();


            /// <summary>
            /// The ProvisionSetting attribute repeats the 12820 default and the UDPPort type, so
            /// changing the initializer alone leaves the two defaults out of step.
            /// </summary>
            [WebSetting("Metrics Server Port", "The port used by ADS to receive metrics data from instances", false, "", "UDPPort", "", false, "", "UDP")]
            [ProvisionSetting("Metrics Server Port", "UDPPort", 12820, null, null, false)]
            public int MetricsServerPort = 12820;

            [WebSetting("Use Host Networking for New Containers", "Binds containers directly to the host network adapter by default. Changing this option requires additional configuration changes for new AMP instances to function correctly.")]
            public bool UseDockerHostNetwork = true;

            /// <summary>
            /// This and the two Traefik settings after it are all marked Linux-only through
            /// PlatformSpecific.
            /// </summary>
            [PlatformSpecific(SupportedOS.Linux)]
            [WebSetting("Configure for Traefik", "Apply Traefik labels to container instances. (Experimental!)")]
            public bool UseTraefik = false;

            [PlatformSpecific(SupportedOS.Linux)]
            [WebSetting("Traefik Network Name", "The container network to be used for Traefik managed instances.")]
            public string TraefikNetworkName = "internal";

            [PlatformSpecific(SupportedOS.Linux)]
            [WebSetting("Traefik Domain Name", "The wildcard domain to be used to access Traefik managed instances. Must take the format of *.domain.tld")]
            public string TraefikDomainWildcard = "*.domain.tld";

            /// <summary>
            /// Defaults to ViaTarget, the zero member of InstanceAccessMode.
            /// </summary>
            [WebSetting("Remote Instance Access Mode", "Which [access mode](https://discourse.caldanix.com/docs?topic=2268&utm_source=ampsettings&utm_content=accessmode) ADS should use when managing remote instances.", false, "", "", "", true)]
            public InstanceAccessMode AccessMode = InstanceAccessMode.ViaTarget;

            [WebSetting("Base URL", "The base URL that instances on this ADS installation should use when generating links to this host. This is used for things like the AMP web interface, SFTP and the AMP API.", false, "", "", "", true, "https://panel.example.org")]
            public string BaseURL = "";

            [WebSetting("Instance Hostname", "The hostname that instances on this ADS installation should use displaying a hostname for applications inside instances", false, "", "", "", true, "play.example.org")]
            public string InstanceHostname = "example.org";
        }

        [Description("Instance Deployment")]
        [SettingsGroupName("Instance Management:settings_applications")]
        public class ADSSettings : SettingSectionStore
        {
            /// <summary>
            /// This field and the next three carry no WebSetting attribute, unlike the other fields
            /// of ADSSettings, so they have no title or help text. The two integers start at 0.
            /// </summary>
            public string LocalAuxDataDir = "localaux";

            public bool NoUserSetup = false;

            public int TemplateDeployments = 0;

            public int TemplateDeploymentCallbacks = 0;

            [WebSetting("Automatically Reactivate Instances", "If an instance fails to start due to a licence failure, ADS will attempt to automatically reactivate it.", false, "", "", "license")]
            public bool AutoReactivate = true;

            /// <summary>
            /// Marked with the HIDDEN input type. It starts at SetupMode.NotSet, which is 0.
            /// </summary>
            [WebSetting("Mode", "Mode", false, "", "HIDDEN", "", true)]
            public SetupMode Mode = SetupMode.NotSet;

            [WebSetting("Autostart Instances", "When ADS starts, automatically start any instances that should be run on-boot if they're not already running.")]
            public bool AutostartInstances = true;

            /// <summary>
            /// Measured in milliseconds, so the default 5000 is five seconds. By the help text,
            /// bulk-starting four instances would insert three gaps, 15 seconds in all.
            /// </summary>
            [WebSetting("Instance Start Delay", "When bulk starting instances, how many milliseconds delay should be inserted between each instance start?", false, "", "", "", false, "", "ms")]
            public int InstanceStartDelay = 5000;


            [WebSetting("Ignore Version Compatibility", "When enabled, ADS will not verify that the instance and ADS are the same version. This will frequently cause compatibility issues.", true)]
            public bool IgnoreCompatibility = false;

            /// <summary>
            /// This setting and the next four are all gated on LicenceFeatures.Templates. The https
            /// requirement in the help text is not enforced by the Uri type itself, which also
            /// accepts the http scheme.
            /// </summary>
            [WebSetting("Template Deployment Callback URL", "Where template deployment notifications should be sent. Must be a https endpoint.")]
            [RequiresFeatures(LicenceFeatures.Templates)]
            public Uri TemplateCallbackURL = new Uri("https://example.com/api/deploycallback");

            [WebSetting("Development Mode", "Temporarily disables the requirement for the callback URL to be HTTPS. Will be reset each time AMP restarts.")]
            [RequiresFeatures(LicenceFeatures.Templates)]
            public bool DevelopmentMode = false;

            [WebSetting("Log All Template Deployments", "Produces a log file of parameters every time a template deployment request is made for diagnostics purposes")]
            [RequiresFeatures(LicenceFeatures.Templates)]
            public bool LogAllTemplateDeployments = false;

            [WebSetting("Single User-instance Mode", "If enabled, when a template is provisioned via the API with a new user to create - the created user will be locked to that single instance only. This is for situations where it is a single instance per user rather than multiple instances for the same user.")]
            [RequiresFeatures(LicenceFeatures.Templates)]
            public bool SingleUserInstance = false;

            [WebSetting("Use Tag as Instance Name for Templated Instances", "If enabled, instances that are created via the Templates API will use the instance tag as the instance name as well to make lookups easier")]
            [RequiresFeatures(LicenceFeatures.Templates)]
            public bool UseTagAsInstanceName = false;


            /// <summary>
            /// The collection initializer gives one entry in the same slash-separated form as any
            /// added entries; the inline RefreshRemoteConfigStores action is attached beside it.
            /// </summary>
            [WebSetting("Configuration Repositories", "Sources of git repositories to fetch deployment templates from. Use of third party sources is unregulated and entirely at your own risk.")]
            [InlineAction("ADSModule", "RefreshRemoteConfigStores", "Fetch Latest", "", false)]
            public List<string> ConfigurationRepositories = new() { "CaldaNix/AMPTemplates" };


            [WebSetting("Alert Title", "Title for a alert notification to show for users on login", false, "", "", "", true)]
            public string AlertTitle = "";
            
            [WebSetting("Alert Message", "Message for a alert notification to show for users on login", false, "", "", "", true)]
            public string AlertMessage = "";

            [WebSetting("Show Deprecated Applications", "If enabled, it will be possible to create new instances with legacy or deprecated configurations.")]
            public bool ShowDeprecated = false;

            /// <summary>
            /// Defaults to PrefetchUpdates, whose number is 20.
            /// </summary>
            [WebSetting("Update Policy", "What ADS should do when new AMP updates become available.")]
            public UpdatePolicy UpdatePolicy = UpdatePolicy.PrefetchUpdates;
        }


        /// <summary>
        /// Code reaches sections through these field names, not the class names: Defaults for
        /// NewInstanceDefaults, ADS for ADSSettings, Network for Networking and Community for
        /// CommunitySettings.
        /// </summary>
        public NewInstanceDefaults Defaults = new();

        public ADSSettings ADS = new();

        public Networking Network = new();

        public CommunitySettings Community = new();

        /// <summary>
        /// IPPoolMode has no explicit values, so PreferPortReuse is 0 and CycleOnExhaustion is 1.
        /// Reordering the members would swap those numbers.
        /// </summary>
        public enum IPPoolMode
        {

            [EnumDisplayName("Prefer port re-use", "", "")]
            PreferPortReuse,

            [EnumDisplayName("Cycle IPs on port exhaustion", "", "")]
            CycleOnExhaustion,
        }

        /// <summary>
        /// Explicit values 0, 1 and 2 fix each member's number regardless of declaration order.
        /// </summary>
        public enum ContainerManagerType
        {
            [EnumDisplayName("Automatic", "", "")]
            Automatic = 0,

            [EnumDisplayName("Podman", "", "")]
            Podman = 1,

            [EnumDisplayName("Docker", "", "")]
            Docker = 2
        }

        /// <summary>
        /// Values are spaced by ten (0, 10, 20), so a new member can be inserted between two
        /// existing ones without renumbering either.
        /// </summary>
        public enum InstanceAccessMode
        {
            [EnumDisplayName("Via Target", "", "")]
            ViaTarget = 0,

            [EnumDisplayName("Direct from Controller", "", "")]
            Direct = 10,

            [EnumDisplayName("Bypass Controller", "", "")]
            BypassController = 20,
        }

        /// <summary>
        /// Unlike the enums above, UpdatePolicy carries no EnumDisplayName attributes; its two
        /// members are numbered 0 and 20.
        /// </summary>
        public enum UpdatePolicy
        {
            NotifyOnly = 0,
            PrefetchUpdates = 20
        }

        /// <summary>
        /// NotSet is 0, so default(SetupMode) equals the Mode field's initializer. Standalone sits
        /// apart at 100, leaving room after Target's 30.
        /// </summary>
        public enum SetupMode
        {
            NotSet = 0,
            Controller = 10,
            Hybrid = 20,
            Target = 30,
            Standalone = 100
        }
    }
}
