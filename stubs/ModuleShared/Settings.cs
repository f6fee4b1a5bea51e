// Stand-in for the host program's library (ModuleShared): settings kept in <module>.json in the data
// folder. Set (the host's SetConfig) changes one field, saves and raises SettingModified.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModuleShared;

public abstract class SettingStore
{
    [JsonIgnore] public string FilePath { get; set; }

    public event EventHandler<SettingModifiedEventArgs> SettingModified;

    public void Save()
    {
        lock (this)
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented, HostJson.Settings));
    }

    /// <summary>Sets the node "Module.Section.Field" from its text (JSON, or plain text for a string).</summary>
    public ActionResult Set(string node, string value)
    {
        var parts = node.Split('.');
        var section = parts.Length == 3 ? GetType().GetField(parts[1], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
        var field = section?.FieldType.GetField(parts[2], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (field == null)
            return ActionResult.FailureReason($"No such setting {node}");
        object parsed;
        try
        {
            parsed = field.FieldType == typeof(string) ? value : JToken.Parse(value).ToObject(field.FieldType);
        }
        catch (JsonException)
        {
            parsed = new JValue(value).ToObject(field.FieldType);
        }
        field.SetValue(section.GetValue(this), parsed);
        Save();
        SettingModified?.Invoke(this, new SettingModifiedEventArgs { NodeName = node });
        return ActionResult.Success;
    }
}

public abstract class SettingSectionStore { }

public interface IConfigSerializer
{
    T Load<T>(string name) where T : SettingStore;
}

public class ConfigSerializer(string moduleName) : IConfigSerializer
{
    public T Load<T>(string name) where T : SettingStore
    {
        var path = Path.GetFullPath(moduleName + name + ".json");
        var store = File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), HostJson.Settings) : Activator.CreateInstance<T>();
        store.FilePath = path;
        return store;
    }
}
