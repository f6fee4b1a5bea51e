/*
 * Tests how the module fetches configuration repositories and builds its application list from
 * them. Helpers write app-template folders, build a bare git repository with a working clone, and
 * write RepoMirrors.json, which maps owner/repo entries to local git or zip URLs. Each test starts
 * a host with ConfigurationRepositories set, then either refreshes the stores or writes template
 * folders by hand under Templates. It then reads back the applications or store list the module
 * reports. git runs as a child process, and one test hides it by pointing PATH elsewhere.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using Host;
using ModuleShared;

namespace ADSModule.Tests;

/// <summary>Configuration repositories and applications (JOBS.md 28-29).</summary>
public class RepositoryTests
{
    /// <summary>
    /// A relative path, so the checks below resolve it against the current working directory.
    /// </summary>
    private const string Templates = "Plugins/ADSModule/DeploymentTemplates";
    /// <summary>
    /// Written as Meta.AppConfigId into testgame.kvp, so the game can be found in
    /// GetSupportedApplications.
    /// </summary>
    private static readonly Guid GameId = Guid.NewGuid();

    private static string Git(string folder, string args)
    {
        // The -c options give git a committer identity, so commits succeed without any global git
        // setup.
        var git = Process.Start(new ProcessStartInfo("git", $"-c user.name=t -c user.email=t@t {args}") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = git.StandardOutput.ReadToEnd() + git.StandardError.ReadToEnd();
        git.WaitForExit();
        // A non-zero exit fails the test with git's combined output as the message.
        Assert.True(git.ExitCode == 0, output);
        return output;
    }

    private static void WriteAppTemplates(string folder, string prefix = "Test")
    {
        Directory.CreateDirectory(folder);
        // The Prefix goes in front of the display name, giving "Test / Test Game"; tests that pass
        // an empty prefix get the plain name.
        File.WriteAllText(Path.Combine(folder, "manifest.json"), $"{{\"Id\": \"tests\", \"RepoType\": \"AppTemplates\", \"Prefix\": \"{prefix}\"}}");
        // App.Ports pulls its value from ports.json through @IncludeJson; Core.Login.Password is
        // one the template test expects to be left out of Settings.
        File.WriteAllLines(Path.Combine(folder, "testgame.kvp"), [
            "Meta.DisplayName=Test Game", "Meta.Description=A game", "Meta.DisplayImageSource=url:https://img.example/g.png", "Meta.OS=Linux",
            "Meta.Author=Tester", "Meta.ConfigRoot=testgame.kvp", $"Meta.AppConfigId={GameId}", "App.Ports=@IncludeJson[ports.json]", "Core.Login.Password=secret", "Meta.SpecificDockerImage="]);
        File.WriteAllText(Path.Combine(folder, "ports.json"), "[ { \"Port\": 27015 } ]");
        // broken.kvp lacks required keys such as Meta.Description; it is logged as broken and not
        // listed.
        File.WriteAllLines(Path.Combine(folder, "broken.kvp"), ["Meta.DisplayName=Broken", $"Meta.AppConfigId={Guid.NewGuid()}"]);
    }

    /// <summary>A bare git repository holding an app-templates repository, with its working clone.</summary>
    private static (string Bare, string Work) MakeRepository()
    {
        // A fresh folder under the temp path for each call, so repeated runs never share
        // repositories.
        var root = Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));
        var (bare, work) = (Path.Combine(root, "templates.git"), Path.Combine(root, "work"));
        Directory.CreateDirectory(bare);
        // The bare repository is the remote the module clones or pulls; commits are made in work
        // and pushed to it.
        Git(bare, "init -q --bare -b main");
        WriteAppTemplates(work);
        Git(work, "init -q -b main");
        Git(work, "add -A");
        Git(work, "commit -q -m first");
        Git(work, $"push -q {bare} main");
        return (bare, work);
    }

    /// <summary>
    /// Returns a callback that writes RepoMirrors.json under the folder it is given: a mirror for
    /// owner/repo on main, plus any extra mirrors passed in.
    /// </summary>
    private static Action<string> WithMirror(string gitUrl, string zipUrl = null, params RepoMirror[] more) => folder =>
    {
        Directory.CreateDirectory(Path.Combine(folder, "Plugins/ADSModule"));
        File.WriteAllText(Path.Combine(folder, "Plugins/ADSModule/RepoMirrors.json"),
            Newtonsoft.Json.JsonConvert.SerializeObject(new[] { new RepoMirror { Owner = "owner", Repo = "repo", DefaultBranch = "main", GitUrl = gitUrl, ZipUrl = zipUrl } }.Concat(more)));
    };

    /// <summary>
    /// The entry uses the owner/repo:branch form, whose store folder is owner-repo-main.
    /// </summary>
    private static readonly object Repositories = new { ADS = new { ConfigurationRepositories = new[] { "owner/repo:main" } } };

    [Fact]
    public async Task RefreshClonesPullsAndPrunesConfiguredRepositories()
    {
        var (bare, work) = MakeRepository();
        using var host = await TestHost.StartAsync(Repositories, WithMirror(bare));
        // Refresh deletes stray, which matches no configured store, but keeps LOCALmine.
        Directory.CreateDirectory(Path.Combine(Templates, "stray"));
        Directory.CreateDirectory(Path.Combine(Templates, "LOCALmine"));

        // This call returns before the refresh ends, so Until waits for the "Updating remote
        // sources" task to complete.
        await host.Call<object>("RefreshRemoteConfigStores");
        await TestHost.Until(() => host.Tasks.Tasks.Any(t => t.Name == "Updating remote sources" && t.State == TaskState.Completed), 60);

        Assert.True(File.Exists(Path.Combine(Templates, "owner-repo-main", "testgame.kvp")));
        Assert.False(Directory.Exists(Path.Combine(Templates, "stray")));
        Assert.True(Directory.Exists(Path.Combine(Templates, "LOCALmine")));
        Assert.Contains(await host.Call<IEnumerable<ApplicationSpec>>("GetSupportedApplications"), a => a.Id == GameId);

        File.WriteAllText(Path.Combine(work, "added.kvp"), "#");
        Git(work, "add -A");
        Git(work, "commit -q -m second");
        Git(work, $"push -q {bare} main");
        // Awaiting the refresh directly pulls the second commit, so the added file is present at
        // once.
        await host.Module.RefreshRemoteConfigStores(true);
        Assert.True(File.Exists(Path.Combine(Templates, "owner-repo-main", "added.kvp")));

        // A refresh cancelled while it waits for another refresh's lock leaves that lock held.
        var refreshLock = (SemaphoreSlim)typeof(ModuleMain).GetField("refreshLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        // The test takes the static lock itself, so the refresh started next has to wait on it.
        await refreshLock.WaitAsync();
        try
        {
            var waiting = host.Module.RefreshRemoteConfigStores(true);
            // The waiting refresh's task is the only unfinished "Updating remote sources" task, so
            // Single finds it to cancel.
            host.Tasks.Tasks.Single(t => t.Name == "Updating remote sources" && t.EndTime == null).Cancel();
            await waiting;
            Assert.Equal(0, refreshLock.CurrentCount);
        }
        finally
        {
            // Returns the lock the test took; the field is static, so later refreshes in this
            // process would otherwise block.
            refreshLock.Release();
        }
    }

    [Fact]
    public async Task WithoutGitTheRepositoryZipIsDownloadedAndExtracted()
    {
        var source = Path.Combine(Path.GetTempPath(), "ads-tests", Guid.NewGuid().ToString("N"));
        // The zip holds a repo-main folder with the templates, as the extracted store expects.
        WriteAppTemplates(Path.Combine(source, "repo-main"));
        var zip = source + ".zip";
        ZipFile.CreateFromDirectory(source, zip);
        using var listener = new HttpListener();
        var port = TestHost.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request, with the zip's bytes.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(zip));
            context.Response.Close();
        });
        var path = Environment.GetEnvironmentVariable("PATH");
        // The first repository's download throws (a relative URL); the next is still fetched.
        var broken = new RepoMirror { Owner = "owner", Repo = "broken", DefaultBranch = "main", GitUrl = "/nonexistent", ZipUrl = "relative/broken.zip" };
        using var host = await TestHost.StartAsync(new { ADS = new { ConfigurationRepositories = new[] { "owner/broken:main", "owner/repo:main" } } },
            WithMirror("/nonexistent", $"http://127.0.0.1:{port}/repo.zip", broken));
        try
        {
            // PATH points at the temp folder, so no git is found and the refresh uses the zip URL.
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            await host.Module.RefreshRemoteConfigStores(true);
        }
        finally
        {
            // PATH is restored even if the refresh throws, because it is process wide.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.True(File.Exists(Path.Combine(Templates, "owner-repo-main", "testgame.kvp")));
        // The downloaded zip is not left behind in the working directory.
        Assert.False(File.Exists("owner-repo-main.zip"));
        // The broken store's failure is kept as the task's reason, while the other store was still
        // extracted.
        Assert.StartsWith("Failed to update owner/broken:main.", host.Tasks.Tasks.Single(t => t.Name == "Updating remote sources").Reason);
    }

    [Fact]
    public async Task ApplicationsComeFromModulesAndBothRepositoryKinds()
    {
        // No mirror and no refresh: the store folders are written by hand under Templates.
        using var host = await TestHost.StartAsync(new { ADS = new { ConfigurationRepositories = new[] { "owner/repo:main", "owner/services:main" } } });
        WriteAppTemplates(Path.Combine(Templates, "owner-repo-main"));
        var services = Path.Combine(Templates, "owner-services-main");
        Directory.CreateDirectory(services);
        File.WriteAllText(Path.Combine(services, "manifest.json"), "{\"Id\": \"services\", \"RepoType\": \"ServiceConfigs\"}");
        File.WriteAllText(Path.Combine(services, "web.json"), "{\"Id\": \"" + Guid.NewGuid() + "\", \"FriendlyName\": \"Alpha Service\", \"ModuleName\": \"GenericModule\"}");
        // The list is read once, then RefreshAppCache is called, so the list checked below comes
        // after an explicit rebuild.
        await host.Call<IEnumerable<ApplicationSpec>>("GetSupportedApplications");
        await host.Call<object>("RefreshAppCache");

        var apps = (await host.Call<IEnumerable<ApplicationSpec>>("GetSupportedApplications")).ToList();

        // Names come back sorted: the services store adds one from web.json, one is a module's own
        // application, and templates carry their prefix; broken.kvp is missing.
        Assert.Equal(["Alpha Service", "Minecraft", "Test / Test Game"], apps.Select(a => a.FriendlyName));
        Assert.Equal(["Alpha Service", "Minecraft", "Test / Test Game"], (await host.Call<IEnumerable<ApplicationSpecSummary>>("GetSupportedAppSummaries")).Select(a => a.FriendlyName));
        // The skipped template is logged by file name with the key it lacks.
        Assert.Contains(((CompositeServerStatus)host.App).GetEntriesSince(), e => e.Contents.Contains("broken.kvp - missing required keys: GenericModule.Meta.Description"));
    }

    [Fact]
    public async Task TemplateFilesAreReadByTheirRules()
    {
        // Both stores get identical templates with an empty prefix, so the same AppConfigId comes
        // from two folders.
        using var host = await TestHost.StartAsync(new { ADS = new { ConfigurationRepositories = new[] { "owner/repo:main", "owner/copy:main" } } });
        var folder = Path.Combine(Templates, "owner-repo-main");
        WriteAppTemplates(folder, "");
        WriteAppTemplates(Path.Combine(Templates, "owner-copy-main"), "");
        var lines = File.ReadAllLines(Path.Combine(folder, "testgame.kvp"));
        // hidden.kvp repeats testgame.kvp's keys, AppConfigId included, and the list still has one
        // unsuffixed Test Game.
        File.WriteAllLines(Path.Combine(folder, "hidden.kvp"), [.. lines, "Meta.Hidden=False"]);
        // Spaces around "=" are allowed; a DeprecatedReason adds " [Deprecated]" to the name, and
        // a SpecificDockerImage limits ContainerSupport to Linux.
        File.WriteAllLines(Path.Combine(folder, "old.kvp"), [.. lines.Select(l => l.Replace("Test Game", "Old Game").Replace("Meta.Description=", "Meta.Description = ")),
            "Meta.DeprecatedReason=Replaced", "Meta.SpecificDockerImage=example/old:1"]);
        // The copy in the second store is listed with its folder name in brackets;
        // ContainerPolicy=Blocked gives the cannot-run-in-a-container reason.
        File.WriteAllLines(Path.Combine(Templates, "owner-copy-main", "same.kvp"), [.. lines.Select(l => l.Replace("Meta.Author=Tester", "Meta.Author=Other")), "Meta.ContainerPolicy=Blocked"]);
        // An AppConfigId that is not a GUID keeps the template out of the list.
        File.WriteAllLines(Path.Combine(folder, "noid.kvp"), [.. lines.Select(l => l.StartsWith("Meta.AppConfigId") ? "Meta.AppConfigId=none" : l.Replace("Test Game", "No Id"))]);

        var apps = (await host.Call<IEnumerable<ApplicationSpec>>("GetSupportedApplications")).ToList();

        Assert.Equal(["Minecraft", "Old Game [Deprecated]", "Test Game", "Test Game (owner-copy-main)"], apps.Select(a => a.FriendlyName));
        var game = apps.First(a => a.FriendlyName == "Test Game");
        // The included JSON is stored compacted, under a key with the GenericModule prefix.
        Assert.Equal("[{\"Port\":27015}]", game.Settings["GenericModule.App.Ports"]);
        Assert.False(game.Settings.ContainsKey("Core.Login.Password"));
        // Origin is the store folder and file name, relative to Templates.
        Assert.Equal(("owner-repo-main/testgame.kvp", SupportedOS.Linux, ContainerSupport.Any), (game.Origin, game.SupportedPlatforms, game.ContainerSupport));
        var old = apps.Single(a => a.FriendlyName == "Old Game [Deprecated]");
        Assert.Equal((ContainerSupport.Linux, "This application has extra requirements or dependencies that may not be satisfied by the host system."), (old.ContainerSupport, old.ContainerReason));
        Assert.Equal("This application cannot be run in a container.", apps.Single(a => a.FriendlyName.EndsWith("(owner-copy-main)")).ContainerReason);
    }

    [Fact]
    public async Task RepositoryEntriesAreParsedIntoStores()
    {
        // An entry without a branch gets main, the empty and malformed entries are skipped, and a
        // branch containing "/" keeps it in the folder name.
        using var host = await TestHost.StartAsync(new { ADS = new { ConfigurationRepositories = new[] { "owner/repo", "", "not a repo", "a/b:feature/x", "owner/repo:dev" } } },
            WithMirror("/srv/mirror.git", "http://127.0.0.1/mirror.zip"));

        var stores = await host.Module.GetRemoteConfigStores();

        Assert.Equal(["owner-repo-main", "a-b-feature/x", "owner-repo-dev"], stores.Select(s => s.TargetDirName));
        // The mirror applies only to owner/repo on main: the dev entry gets no mirror zip, and a/b
        // falls back to a public git URL built from owner and repo.
        Assert.Equal(("/srv/mirror.git", "http://127.0.0.1/mirror.zip"), (stores[0].GitUrl, stores[0].MirrorZipUrl));
        Assert.Null(stores[2].MirrorZipUrl);
        Assert.Equal("https://github.com/a/b.git", stores[1].GitUrl);
        // The branchless entry is written back to config in its full owner/repo:main form.
        Assert.Contains("owner/repo:main", host.Module.config.ADS.ConfigurationRepositories);
    }
}
