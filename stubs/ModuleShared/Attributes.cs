// Stand-in for the host program's library (ModuleShared): attributes, plain metadata that the host reads.
namespace ModuleShared;

[AttributeUsage(AttributeTargets.Class)]
public class AMPDependencyAttribute(params string[] plugins) : Attribute { public string[] Plugins { get; } = plugins; }

[AttributeUsage(AttributeTargets.Class)]
public class SuppressPluginsAttribute(params string[] plugins) : Attribute { public string[] Plugins { get; } = plugins; }

[AttributeUsage(AttributeTargets.Class)]
public class SettingsGroupNameAttribute(string groupName) : Attribute { public string GroupName { get; } = groupName; }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class WebSettingAttribute(string name, string description, bool advanced = false, string category = "", string inputType = "", string keywords = "", bool hidden = false, string placeholder = "", string suffix = "", string prefix = "", string groupOverride = "") : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string InputType { get; } = inputType;
}

public class PlatformSpecificAttribute(SupportedOS os) : Attribute { public SupportedOS OS { get; } = os; }

public class RequiresFeaturesAttribute(LicenceFeatures features) : Attribute { public LicenceFeatures Features { get; } = features; }

public class InlineActionAttribute(string module, string method, string caption, string icon, bool confirm) : Attribute { public string Method { get; } = method; }

public class StoreEncryptedAttribute(bool encrypted) : Attribute { public bool Encrypted { get; } = encrypted; }

public class DictionaryExtendedInfoAttribute(string keyName, string valueName, string keyPlaceholder, string valuePlaceholder, bool readOnlyKeys, string source) : Attribute { public string KeyName { get; } = keyName; }

public class StringSelectionSourceAttribute(Type sourceType, string memberName, bool allowCustom, bool multiple) : Attribute { public string MemberName { get; } = memberName; }

public class ProvisionSettingAttribute(string name, string inputType, object defaultValue, string description, string category, bool required) : Attribute { public object DefaultValue { get; } = defaultValue; }

[AttributeUsage(AttributeTargets.Field)]
public class EnumDisplayNameAttribute(string name, string description, string icon) : Attribute { public string Name { get; } = name; }

[AttributeUsage(AttributeTargets.Method)]
public class JSONMethodAttribute : Attribute { public string Description { get; set; } }

public class RequiresPermissionsAttribute(object permission) : Attribute { public object Permission { get; } = permission; }

public class OptionalPermissionsAttribute(object permission) : Attribute { public object Permission { get; } = permission; }

public class NoLoginRequiredAttribute(bool allowAnonymous) : Attribute { public bool AllowAnonymous { get; } = allowAnonymous; }

[AttributeUsage(AttributeTargets.Method)]
public class ScheduleableTaskAttribute(string description, string category) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Parameter)]
public class ParameterDescriptionAttribute(string description) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Method)]
public class AMPAPIAttribute(string description, AMPPermission permissions, ADSPermission adsPermissions = 0) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Parameter)]
public class APIParameterAttribute(string description) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Method)]
public class APIParameterDocumentationAttribute : Attribute
{
    public string[] RequestFields { get; set; }
    public string ResultFields { get; set; }
}
