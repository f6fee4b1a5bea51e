/*
 * Starts a host with default settings and checks the single local instance group and its default
 * datastore, as seen through two separate API calls.
 */
using InstanceManagerPlugin;

namespace ADSModule.Tests;

public class StartTests
{
    [Fact]
    public async Task HostStartsModuleWithLocalGroupAndDefaultDatastore()
    {
        using var host = await TestHost.StartAsync();

        var group = Assert.Single(await host.Call<IEnumerable<IADSInstance>>("GetInstances"));
        Assert.Equal("Local Instances", group.FriendlyName);
        Assert.Equal(RemoteInstanceState.Online, group.State);
        Assert.Equal("Default Datastore", Assert.Single(group.Datastores).FriendlyName);
        var datastores = await host.Call<IEnumerable<InstanceDatastoreManager.InstanceDatastore>>("GetDatastores");
        // The relative path instances is resolved against the test process's working directory,
        // not the temp data folder.
        Assert.Contains(datastores, d => d.FriendlyName == "Default Datastore" && d.Directory == Path.GetFullPath("instances"));
    }
}
