/*
 * Each test starts its own module host with TestHost.StartAsync, calls the module's web methods by
 * name through host.Call with anonymous argument objects, and checks the replies, the stored
 * datastores, the file manager's named folders and the files on disk. The helpers below make fresh
 * folder paths, add a datastore from a JSON object and find a datastore by its friendly name. The
 * tests treat id 1 as the default datastore, whose folder is "instances" under the working folder.
 * Some tests write datastores straight into host.Data to reach states that the web methods refuse,
 * such as a non-internal default datastore.
 */
using FileManagerPlugin;
using Host;
using InstanceManagerPlugin;
using ModuleShared;
using Datastore = ADSModule.InstanceDatastoreManager.InstanceDatastore;

namespace ADSModule.Tests;

/// <summary>The datastore jobs (JOBS.md 8-15) and the rules they rest on.</summary>
public class DatastoreTests
{
    /// <summary>
    /// Each call gives a new path under the temp folder's "ads-tests", so no two datastores share a
    /// folder. The folder is not created here, and the first test shows that AddDatastore accepts
    /// such a path as empty.
    /// </summary>
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Reads the module's field named vds, its named-folder service, so tests can see which
    /// datastore folders are registered and under which keys.
    /// </summary>
    private static IVirtualDirectoryService Directories(ModuleHost host) => TestHost.Field<IVirtualDirectoryService>(host.Module, "vds");

    /// <summary>
    /// The datastore is built as a JObject so that the fields in more (for example Tags and
    /// Priority) are added to, or replace, the three base fields. A null more merges an empty
    /// object and changes nothing.
    /// </summary>
    private static Task<ActionResult> Add(ModuleHost host, string name, string directory, object more = null)
    {
        var datastore = Newtonsoft.Json.Linq.JObject.FromObject(new { FriendlyName = name, Directory = directory, Active = true });
        datastore.Merge(Newtonsoft.Json.Linq.JObject.FromObject(more ?? new { }));
        return host.Call<ActionResult>("AddDatastore", new { newDatastore = datastore });
    }

    /// <summary>
    /// Single throws when no datastore, or more than one, has this name, so a datastore that failed
    /// to be added makes the calling test fail here.
    /// </summary>
    private static async Task<Datastore> Get(ModuleHost host, string name)
        => (await host.Call<IEnumerable<Datastore>>("GetDatastores")).Single(d => d.FriendlyName == name);

    [Fact]
    public async Task AddDatastoreStoresAndRegistersAnEmptyAbsoluteFolder()
    {
        using var host = await TestHost.StartAsync();
        var folder = NewFolder();

        Assert.True((await Add(host, "Fast Disk", folder)).Status);

        var added = await Get(host, "Fast Disk");
        Assert.Equal(folder, (await host.Call<Datastore>("GetDatastore", new { id = added.Id })).Directory);
        // The key shows how folders are registered: "Datastore-" followed by the friendly name
        // with its spaces removed, so "Fast Disk" becomes "Datastore-FastDisk".
        Assert.Equal(folder, Directories(host).Directories["Datastore-FastDisk"].FullName);
    }

    [Fact]
    public async Task AddDatastoreRefusesInvalidFolders()
    {
        using var host = await TestHost.StartAsync();
        var full = NewFolder();
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "file.txt"), "x");

        // A name of only whitespace counts as empty.
        Assert.Equal("Friendly name cannot be empty.", (await Add(host, " ", NewFolder())).Reason);
        Assert.Equal("Directory cannot be empty.", (await Add(host, "A", "")).Reason);
        Assert.Equal("Datastore paths must be absolute, they cannot be relative.", (await Add(host, "A", "relative/folder")).Reason);
        // StartsWith is used because the reason goes on after this sentence.
        Assert.StartsWith("The new datastore directory already contains files/folders.", (await Add(host, "A", full)).Reason);
        // This is the default datastore's own folder, so the duplicate check compares full paths.
        Assert.Equal("This directory has already been added as a datastore.", (await Add(host, "A", Path.GetFullPath("instances"))).Reason);
        // Only the default datastore is left, so none of the five refused calls stored anything.
        Assert.Single(await host.Call<IEnumerable<Datastore>>("GetDatastores"));
    }

    [Fact]
    public async Task UpdateDatastoreChangesLimitsAndTagsButNotTheDefaultsIdentity()
    {
        using var host = await TestHost.StartAsync();
        await Add(host, "Second", NewFolder());
        var second = await Get(host, "Second");

        second.InstanceLimit = -3;
        second.SoftLimitMB = 500;
        second.Tags = ["ssd"];
        second.CurrentUsageMB = 999;
        Assert.True((await host.Call<ActionResult>("UpdateDatastore", new { updatedDatastore = second })).Status);
        var stored = await Get(host, "Second");
        // A negative instance limit is stored as 0. The posted usage of 999 is not kept; the
        // stored usage stays -1.
        Assert.Equal((0, 500L, -1L), (stored.InstanceLimit, stored.SoftLimitMB, stored.CurrentUsageMB));
        Assert.Equal(["ssd"], stored.Tags);

        var standard = await Get(host, "Default Datastore");
        standard.Tags = ["Local", "nvme"];
        Assert.True((await host.Call<ActionResult>("UpdateDatastore", new { updatedDatastore = standard })).Status);
        // The default datastore's tags can change, and it stays internal.
        Assert.True((await Get(host, "Default Datastore")).IsInternal);
        standard.FriendlyName = "Renamed";
        Assert.Equal("Cannot change the name, description or directory of the default datastore.", (await host.Call<ActionResult>("UpdateDatastore", new { updatedDatastore = standard })).Reason);
        // After the refused rename, the folder is still registered under the old name.
        Assert.True(Directories(host).Directories.ContainsKey("Datastore-DefaultDatastore"));
        standard.Id = 99;
        Assert.Equal("No such datastore with id 99", (await host.Call<ActionResult>("UpdateDatastore", new { updatedDatastore = standard })).Reason);
    }

    [Fact]
    public async Task DeleteDatastoreRemovesOnlyEmptyOrdinaryDatastores()
    {
        // Alpha01 sits in the default datastore, so that datastore is not empty.
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01" }));
        await Add(host, "Spare", NewFolder());
        var spare = await Get(host, "Spare");
        var standard = await Get(host, "Default Datastore");

        Assert.Equal("Internal/Default datastores cannot be deleted, only disabled.", (await host.Call<ActionResult>("DeleteDatastore", new { id = standard.Id })).Reason);
        // IsInternal is cleared in the store directly, since UpdateDatastore is not used for this.
        // That lets the test reach the next check: internal datastores are refused before the
        // instance count is looked at.
        standard.IsInternal = false;
        host.Data.Update(standard);
        Assert.Equal("This datastore cannot be deleted while it still contains instances.", (await host.Call<ActionResult>("DeleteDatastore", new { id = standard.Id })).Reason);
        Assert.True((await host.Call<ActionResult>("DeleteDatastore", new { id = spare.Id })).Status);

        Assert.DoesNotContain(await host.Call<IEnumerable<Datastore>>("GetDatastores"), d => d.Id == spare.Id);
        // Deleting a datastore also removes its named folder.
        Assert.False(Directories(host).Directories.ContainsKey("Datastore-Spare"));
    }

    [Fact]
    public async Task SizeCalculationStoresTheInstancesSizeInMegabytes()
    {
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01" }));
        // The file is 3 × 1024 × 1024 bytes, and the stored usage below is 3, so one MB here means
        // 1,048,576 bytes.
        File.WriteAllBytes(Path.GetFullPath("instances/Alpha01/world.dat"), new byte[3 * 1024 * 1024]);

        var task = await host.Call<RunningTask>("RequestDatastoreSizeCalculation", new { datastoreId = 1 });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        Assert.Equal(3, (await host.Call<Datastore>("GetDatastore", new { id = 1 })).CurrentUsageMB);
        // An unknown datastore id gives null rather than a failed task.
        Assert.Null(await host.Call<RunningTask>("RequestDatastoreSizeCalculation", new { datastoreId = 42 }));
        await Add(host, "Empty", NewFolder());
        var empty = await Get(host, "Empty");
        await (await host.Call<RunningTask>("RequestDatastoreSizeCalculation", new { datastoreId = empty.Id })).Finished;
        // A datastore with no files stores 0, not the -1 it starts with.
        Assert.Equal(0, (await Get(host, "Empty")).CurrentUsageMB);
    }

    [Fact]
    public async Task RepairDatastoreAttachesInstanceFolders()
    {
        using var host = await TestHost.StartAsync();
        var id = Guid.NewGuid();
        Directory.CreateDirectory(Path.GetFullPath("instances/Lost01"));
        // Only this folder holds an AMPConfig.conf. NotAnInstance has none, and the check below
        // shows it is skipped.
        File.WriteAllLines(Path.GetFullPath("instances/Lost01/AMPConfig.conf"), [$"InstanceID={id}", "InstanceName=Lost01", "Module=GenericModule"]);
        Directory.CreateDirectory(Path.GetFullPath("instances/NotAnInstance"));

        var task = await host.Call<RunningTask>("RepairDatastore", new { id = 1 });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        Assert.Equal(["Lost01"], (await host.Call<IEnumerable<InstanceSummary>>("GetDatastoreInstances", new { datastoreId = 1 })).Select(i => i.InstanceName));
        // The repaired instance is also written to Instances.json.
        Assert.Contains(id.ToString(), File.ReadAllText(Path.GetFullPath("instances/Instances.json")));
        // An unknown id still returns a task, ended with this reason.
        Assert.Equal("No such datastore with this ID.", (await host.Call<RunningTask>("RepairDatastore", new { id = 7 })).Reason);
    }

    [Fact]
    public async Task GetDatastoreInstancesListsInstancesInsideTheDatastore()
    {
        // The prepare step receives the test folder. It puts Alpha01 in the default place,
        // Elsewhere01 in an unrelated temp folder, and Beta01 under "instances2", a path that
        // begins with the default folder's path as text.
        using var host = await TestHost.StartAsync(prepare: folder => TestHost.WithInstances(new { InstanceName = "Alpha01" }, new { InstanceName = "Elsewhere01", Path = NewFolder() },
            new { InstanceName = "Beta01", Path = Path.Combine(folder, "instances2", "Beta01") })(folder));

        // Beta01 is not listed, so an instance counts as inside a datastore only when its folder
        // is under the datastore folder, not when the path merely shares a text prefix.
        Assert.Equal(["Alpha01"], (await host.Call<IEnumerable<InstanceSummary>>("GetDatastoreInstances", new { datastoreId = 1 })).Select(i => i.InstanceName));
        // An unknown datastore id gives an empty list rather than a failure.
        Assert.Empty(await host.Call<IEnumerable<InstanceSummary>>("GetDatastoreInstances", new { datastoreId = 42 }));
    }

    [Fact]
    public async Task MoveInstanceDatastoreMovesTheFilesAndSavesThePath()
    {
        var id = Guid.NewGuid();
        // The InstanceID is fixed so that the move calls can name this instance.
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01", InstanceID = id }));
        File.WriteAllText(Path.GetFullPath("instances/Alpha01/server.properties"), "motd=hi");
        var target = Path.GetFullPath("instances2");
        await Add(host, "Archive", target);
        var archive = await Get(host, "Archive");

        var move = await host.Call<RunningTask>("MoveInstanceDatastore", new { instanceId = id, datastoreId = archive.Id });
        await move.Finished;

        Assert.Equal(TaskState.Completed, move.State);
        Assert.Equal("motd=hi", File.ReadAllText(Path.Combine(target, "Alpha01", "server.properties")));
        Assert.False(Directory.Exists(Path.GetFullPath("instances/Alpha01")));
        // The instance list file may be written after the move task ends, so the test polls it
        // until the new path appears.
        await TestHost.Until(() => File.ReadAllText(Path.GetFullPath("instances/Instances.json")).Contains(Path.Combine(target, "Alpha01")));
        // The running instance object is taken from the local instance manager so the test can
        // start it and read its Path and Running.
        var alpha = ((WebMethods)host.Methods).localInstanceManager.Instances.Single();
        await alpha.Start();
        var again = await host.Call<RunningTask>("MoveInstanceDatastore", new { instanceId = id, datastoreId = archive.Id });
        await again.Finished;
        Assert.Equal("Instance is already in the target datastore", again.Reason);
        // Moving an instance to the datastore it is already in fails without stopping it.
        Assert.True(alpha.Running);

        var back = await host.Call<RunningTask>("MoveInstanceDatastore", new { instanceId = id, datastoreId = 1 });
        await back.Finished;
        Assert.Equal(TaskState.Completed, back.State);
        Assert.Equal(Path.GetFullPath("instances/Alpha01"), alpha.Path);
        // A successful move of a running instance leaves it stopped, and the instance object's
        // path points to the new folder.
        Assert.False(alpha.Running);
    }

    [Fact]
    public async Task BestDatastoreFiltersByActivitySpaceTagsAndLimitThenPriority()
    {
        // Alpha01 gives the default datastore one instance, which the instance limit of 1 set
        // further down counts against.
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01" }));
        var manager = TestHost.Field<InstanceDatastoreManager>(host.Module, "datastoreManager");
        await Add(host, "Tagged", NewFolder(), new { Tags = new[] { "ssd", "eu" }, Priority = 5 });
        await Add(host, "Preferred", NewFolder(), new { Priority = 1 });
        var standard = await Get(host, "Default Datastore");
        standard.Priority = 3;
        host.Data.Update(standard);

        // The priorities are Tagged 5, Default 3 and Preferred 1. With no tags asked for,
        // Preferred wins, so the lowest priority number comes first.
        Assert.Equal("Preferred", manager.GetBestDatastore().Result.FriendlyName);
        // Only Tagged carries both tags, so it is chosen even though its priority is the worst.
        Assert.Equal("Tagged", manager.GetBestDatastore(["ssd", "eu"]).Result.FriendlyName);
        Assert.Equal("No active datastores with matching the required tags.", manager.GetBestDatastore(["ssd", "us"]).Reason);

        standard.InstanceLimit = 1;
        standard.Tags = ["full"];
        host.Data.Update(standard);
        // Default is the only datastore tagged "full", and it already holds one instance against a
        // limit of 1.
        Assert.Equal("No active datastores below their instance limit.", manager.GetBestDatastore(["full"]).Reason);
        foreach (var datastore in await host.Call<IEnumerable<Datastore>>("GetDatastores"))
        {
            // Usage equal to the soft limit (10 of 10) counts as no space left.
            datastore.SoftLimitMB = datastore.CurrentUsageMB = 10;
            host.Data.Update(datastore);
        }
        // The default datastore is still at its instance limit, yet the reason given is about
        // space, so space is checked before the instance limit.
        Assert.Equal("No active datastores with available space.", manager.GetBestDatastore().Reason);
        foreach (var datastore in await host.Call<IEnumerable<Datastore>>("GetDatastores"))
        {
            datastore.Active = false;
            host.Data.Update(datastore);
        }
        // Once every datastore is inactive, this reason wins over all the other checks.
        Assert.Equal("No active datastores.", manager.GetBestDatastore().Reason);
    }
}
