// Stand-in for the host program's library (ModuleShared): the plug-in module contract that the host drives.
namespace ModuleShared;

public abstract class AppModule
{
    public virtual bool HasFrontendContent { get; }
    public virtual Task<(IApplicationWrapper wrapper, WebMethodsBase methods)> InitAsync() => Task.FromResult<(IApplicationWrapper, WebMethodsBase)>((null, null));
    public virtual Task PostInitAsync() => Task.CompletedTask;
    public virtual IEnumerable<SettingStore> SettingStores => [];
}

/// <summary>The host calls Tick now and then on a module that has this interface.</summary>
public interface IUpdateInterval
{
    void Tick(object sender, EventArgs e);
}

public abstract class WebMethodsBase { }
public interface IApplicationWrapper { }
public interface IHasReadableConsole
{
    IEnumerable<ConsoleEntry> GetEntriesSince(DateTime? Timestamp = null);
}
public interface IReportMetrics { }

public interface IFeatureManager
{
    void RegisterFeature<T>(T implementation);
}

public class FeatureManager : IFeatureManager
{
    public Dictionary<Type, object> Features { get; } = [];
    public void RegisterFeature<T>(T implementation) => Features[typeof(T)] = implementation;
}
