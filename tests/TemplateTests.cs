/*
 * Exercises deployment templates through the host's API: creating, updating, cloning and deleting
 * them, the reasons given for duplicate names and unknown ids, and applying a template to a
 * running instance. Template fetches the full list and picks one by name, so each test checks what
 * the host stored rather than its own copies.
 */
using Host;
using InstanceManagerPlugin;
using ModuleShared;

namespace ADSModule.Tests;

/// <summary>Deployment templates and applying them (JOBS.md 30-31).</summary>
public class TemplateTests
{
    /// <summary>
    /// Single throws if no template or more than one template has the name, which fails the test at
    /// that point.
    /// </summary>
    private static async Task<DeploymentTemplate> Template(ModuleHost host, string name)
        => (await host.Call<IEnumerable<DeploymentTemplate>>("GetDeploymentTemplates")).Single(t => t.Name == name);

    [Fact]
    public async Task TemplatesAreStoredWithTheirMappingsAndTags()
    {
        using var host = await TestHost.StartAsync();

        Assert.True((await host.Call<ActionResult>("CreateDeploymentTemplate", new { Name = "Web" })).Status);
        var web = await Template(host, "Web");
        web.Module = "GenericModule";
        web.SettingMappings = new() { ["GenericModule.App.Port"] = "8081" };
        web.Tags = ["eu"];
        Assert.True((await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = web })).Status);
        // Cloning comes after the update, so the copy is expected to carry the module, mapping and
        // tag set just before.
        Assert.True((await host.Call<ActionResult>("CloneTemplate", new { Id = web.Id, NewName = "Web Copy" })).Status);

        var copy = await Template(host, "Web Copy");
        Assert.Equal(("GenericModule", "8081", "eu"), (copy.Module, copy.SettingMappings["GenericModule.App.Port"], copy.Tags.Single()));
        // Re-reading Web shows that cloning left the source's mappings intact.
        Assert.Equal("8081", (await Template(host, "Web")).SettingMappings["GenericModule.App.Port"]);
        Assert.True((await host.Call<ActionResult>("DeleteDeploymentTemplate", new { Id = copy.Id })).Status);
        Assert.Equal(["Web"], (await host.Call<IEnumerable<DeploymentTemplate>>("GetDeploymentTemplates")).Select(t => t.Name));
    }

    [Fact]
    public async Task TemplateChangesRefuseDuplicateNamesAndUnknownIds()
    {
        using var host = await TestHost.StartAsync();
        await host.Call<ActionResult>("CreateDeploymentTemplate", new { Name = "Web" });

        Assert.Equal("A template with this name already exists.", (await host.Call<ActionResult>("CreateDeploymentTemplate", new { Name = "Web" })).Reason);
        // No template has id 99, yet this clone is refused for its name, so the duplicate-name
        // check is expected to be reported before the missing-id check.
        Assert.Equal("A template with this name already exists.", (await host.Call<ActionResult>("CloneTemplate", new { Id = 99, NewName = "Web" })).Reason);
        Assert.Equal("No such template.", (await host.Call<ActionResult>("CloneTemplate", new { Id = 99, NewName = "Other" })).Reason);
        Assert.Equal("No such template.", (await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = new DeploymentTemplate { Id = 99 } })).Reason);
        // Delete reports a different message from clone and update, one that includes the id.
        Assert.Equal("No such template with id 99", (await host.Call<ActionResult>("DeleteDeploymentTemplate", new { Id = 99 })).Reason);
    }

    [Fact]
    public async Task ApplyTemplateConfiguresAnInstanceOfItsModuleAndStartsItAgain()
    {
        var id = Guid.NewGuid();
        // Two instances are seeded: Alpha01 falls back to GenericModule and Mc01 is set to
        // Minecraft, giving one matching and one mismatching target for the template.
        using var host = await TestHost.StartAsync(prepare: TestHost.WithInstances(new { InstanceName = "Alpha01", InstanceID = id }, new { InstanceName = "Mc01", Module = "Minecraft" }));
        await host.Call<ActionResult>("CreateDeploymentTemplate", new { Name = "Web" });
        var web = await Template(host, "Web");
        web.Module = "GenericModule";
        web.SettingMappings = new() { ["GenericModule.App.Port"] = "8081" };
        await host.Call<ActionResult>("UpdateDeploymentTemplate", new { templateToUpdate = web });
        var alpha = ((WebMethods)host.Methods).localInstanceManager.Instances.Single(i => i.InstanceID == id);
        // Alpha01 is started first, so the test can see it start a second time once the template
        // is applied.
        await alpha.Start();

        // For a valid apply the host returns a RunningTask as its ActionResult; awaiting Finished
        // waits for the background work before the files are checked.
        var task = (RunningTask)await host.Call<ActionResult>("ApplyTemplate", new { InstanceID = id, TemplateID = web.Id, NewFriendlyName = "Web Server" });
        await task.Finished;

        Assert.Equal(TaskState.Completed, task.State);
        Assert.Contains("App.Port=8081", File.ReadAllLines(Path.Combine(alpha.Path, "GenericModule.kvp")));
        // Two start entries are expected: one from the manual start above and one after the
        // template was applied.
        await TestHost.Until(() => ((CompositeServerStatus)host.App).GetEntriesSince().Count(e => e.Contents == "Instance Alpha01 started") == 2);
        Assert.Equal("Web Server", alpha.FriendlyName);
        var mc = ((WebMethods)host.Methods).localInstanceManager.Instances.Single(i => i.InstanceName == "Mc01").InstanceID;
        // StartsWith is used because the reason may carry more text after this sentence.
        Assert.StartsWith("This template cannot be applied to this instance because the module type does not match.", (await host.Call<ActionResult>("ApplyTemplate", new { InstanceID = mc, TemplateID = web.Id })).Reason);
        Assert.Equal("No such template with Id 99", (await host.Call<ActionResult>("ApplyTemplate", new { InstanceID = id, TemplateID = 99 })).Reason);
        Assert.Equal("No such instance with this Id", (await host.Call<ActionResult>("ApplyTemplate", new { InstanceID = Guid.NewGuid(), TemplateID = web.Id })).Reason);
    }
}
