/*
 * Reports the running host process to the instance manager as if it were a managed application,
 * and defines the stored record for deployment templates. CompositeServerStatus subscribes to the
 * logger, passes each message to ConsoleOutputReceived handlers, and keeps the ones they do not
 * cancel in a small locked buffer that GetEntriesSince reads. Its scheduleable tasks resolve an
 * instance by name or ID through moduleMain.FindInstance and then start, stop or restart it. Its
 * lifecycle methods mostly change State, which raises StateChanged. DeploymentTemplate is a SQLite
 * table row whose dictionary and list properties are stored as text in companion blob columns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ModuleShared;
using InstanceManagerPlugin;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ADSModule
{
    public class CompositeServerStatus : IApplicationWrapper, IHasReadableConsole, IReportMetrics, IDisposable
    {
        private readonly ModuleMain moduleMain;
        /// <summary>
        /// Holds at most consoleBackscrollLength entries, oldest first; every read and write goes
        /// through a lock on this list because log events may arrive on any thread.
        /// </summary>
        private readonly List<ConsoleEntry> consoleLines = new List<ConsoleEntry>();
        private ApplicationState _State = ApplicationState.Indeterminate;
        /// <summary>
        /// Start time of the current process in UTC, held by a cached value that Dispose releases.
        /// </summary>
        private readonly CachedValue<DateTime> CachedStartTime = new CachedValue<DateTime>(() => Process.GetCurrentProcess().StartTime.ToUniversalTime(), true, null);
        private readonly int consoleBackscrollLength = 40;

        public IInstanceManager InstanceManager { get; set; }

        public CompositeServerStatus(ILogger log, ModuleMain moduleMain)
        {
            SupportedPlatforms = Architecture.x86_64 | Architecture.AArch64;
            // From here on, every logged message becomes a console entry.
            log.MessageLogged += Log_MessageLogged;
            this.moduleMain = moduleMain;
        }

        private void Log_MessageLogged(object sender, LogEventArgs e)
        {
            var entry = new ConsoleEntry
            {
                Source = e.Origin,
                Type = e.Level,
                Contents = e.Message,
                Timestamp = e.Timestamp,
            };
            // A handler can set Cancel to keep the entry out of the backscroll buffer; it is
            // stored only if no handler does so.
            var args = new CancelableEventArgs<ConsoleEntry>(entry);
            ConsoleOutputReceived?.Invoke(this, args);
            if (!args.Cancel)
            {
                AddConsoleEntry(entry);
            }
        }

        [ScheduleableTask("Start an instance by name or ID", "ADS")]
        public Task<ActionResult> StartInstance([ParameterDescription("The name or ID of the instance to start")] string InstanceNameOrId)
        {
            // If no instance matches, Start is never called and an already completed failure
            // result is returned.
            return moduleMain.FindInstance(InstanceNameOrId)?.Start()
                ?? Task.FromResult(ActionResult.FailureReason("Instance not found"));
        }

        [ScheduleableTask("Stop an instance by name or ID", "ADS")]
        public Task<bool> StopInstance([ParameterDescription("The name or ID of the instance to stop")] string InstanceNameOrId)
        {
            // If no instance matches, a completed false result is returned.
            return moduleMain.FindInstance(InstanceNameOrId)?.Stop()
                ?? Task.FromResult(false);
        }

        [ScheduleableTask("Restart an instance by name or ID", "ADS")]
        public async Task<ActionResult> RestartInstance([ParameterDescription("The name or ID of the instance to restart")] string InstanceNameOrId)
        {
            var inst = moduleMain.FindInstance(InstanceNameOrId);
            if (inst is null)
            {
                return ActionResult.FailureReason("Instance not found");
            }

            // Start runs after Stop completes, even when Stop reports false; the caller gets only
            // the Start result.
            await inst.Stop();
            return await inst.Start();
        }

        public async Task<ActionResult> Start()
        {
            // Only the state changes here, which raises StateChanged.
            State = ApplicationState.Ready;
            return ActionResult.Success;
        }

        public void Stop()
        {
            State = ApplicationState.Stopped;
        }

        public async Task<ActionResult> Sleep()
        {
            throw new NotSupportedException();
        }

        public void Restart()
        {
        }

        public void Kill()
        {
            State = ApplicationState.Stopped;
        }

        public RunningTask Update()
        {
            return RunningTask.Failure;
        }

        public int GetCPUUsage()
        {
            return 0;
        }

        public int GetRAMUsage()
        {
            return 0;
        }

        public int GetSwapUsage()
        {
            return 0;
        }

        private void AddConsoleEntry(ConsoleEntry newEntry)
        {
            lock (consoleLines)
            {
                consoleLines.Add(newEntry);
                // Trims one entry per add, which keeps the cap because the list grows by one each
                // time: with 40 entries, a 41st makes the count 41, so index 0 is removed and 40
                // remain.
                if (consoleLines.Count > consoleBackscrollLength)
                {
                    consoleLines.RemoveAt(0);
                }
            }
        }

        public IEnumerable<ConsoleEntry> GetEntriesSince(DateTime? Timestamp = null)
        {
            lock (consoleLines)
            {
                // A null timestamp becomes DateTime.MinValue, so every non-null entry is returned.
                // The comparison is strictly greater, so an entry stamped exactly at the given
                // time is left out.
                var since = Timestamp ?? DateTime.MinValue;
                // The result is copied while the lock is held, so callers can enumerate it after
                // the lock is released without seeing later changes.
                return [.. consoleLines.Where(cl => cl != null && cl.Timestamp > since)];
            }
        }

        public Task<ApplicationState> WaitForStateAsync(params ApplicationState[] state)
        {
            return Task.FromResult(state.FirstOrDefault());
        }

        public int GetPhysicalRAMUsage()
        {
            return 0;
        }

        public int MaxRAMUsage => 0;

        public ApplicationState State
        {
            get => _State;
            set
            {
                // The event fires before _State is assigned, so a handler that reads State still
                // sees the old value. It also fires when the new value equals the old one.
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(_State, value));
                _State = value;
            }
        }

        public DateTime StartTime => (DateTime)CachedStartTime;

        /// <summary>
        /// For example, a process started at 10:00 UTC has an Uptime of 5 minutes when read at
        /// 10:05 UTC.
        /// </summary>
        public TimeSpan Uptime => DateTime.UtcNow.Subtract(StartTime);

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;

        public event EventHandler<CancelableEventArgs<ConsoleEntry>> ConsoleOutputReceived;

        public bool SupportsSleep => false;

        public string ApplicationName => "Application Deployment";

        public string ModuleName => "Application Deployment Server";

        public string ModuleAuthor => "CaldaNix Limited";

        public SupportedOS SupportedOperatingSystems => SupportedOS.Windows | SupportedOS.Linux;

        public bool CanRunVirtualized => true;

        public bool CanUpdateApplication => false;

        public string BaseDirectory { get; set; }

        public System.Drawing.Rectangle LogoBounds { get; set; }

        public Architecture SupportedPlatforms { get; }

        public bool ReadyToUpdate => true;

        public IDictionary<string, MetricInfo> Metrics => null;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the cached start time only on the explicit Dispose path; a call with false does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CachedStartTime?.Dispose();
            }
        }
    }

    /// <summary>
    /// One row per template. The TextBlob attributes come from SQLiteNetExtensions, and each of
    /// those properties is saved through its companion string column.
    /// </summary>
    [Serializable]
    [Table("ADSDeploymentTemplates")]
    public class DeploymentTemplate
    {
        /// <summary>
        /// SQLite assigns the Id on insert.
        /// </summary>
        [PrimaryKey] [AutoIncrement] public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Module { get; set; }

        public Guid? TemplateInstance { get; set; }
        public Guid? TemplateRole { get; set; }

        public string? TemplateBaseApp { get; set; }

        /// <summary>
        /// Whether the ModuleBaseInstance should be cloned as the role instance too
        /// </summary>
        public bool CloneRoleIntoUser { get; set; }

        /// <summary>
        /// This dictionary is not a column itself. Its text form lives in SettingMappingsBlob, and
        /// the JsonIgnore on the blob keeps JSON output to the dictionary alone.
        /// </summary>
        [TextBlob(nameof(SettingMappingsBlob))]
        public Dictionary<string, string> SettingMappings { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string? SettingMappingsBlob { get; set; }

        /// <summary>
        /// The path to a directory or zip to overlay over the template
        /// </summary>
        public string? ZipOverlayPath { get; set; }

        /// <summary>
        /// Where a signed notice of each finished deployment of this template is posted
        /// </summary>
        public string? CallbackURL { get; set; }

        public bool StartOnBoot { get; set; }

        public bool MatchDatastoreTags { get; set; }

        /// <summary>
        /// Stored the same way as SettingMappings, with TagsBlob holding the text form.
        /// </summary>
        [TextBlob(nameof(TagsBlob))]
        public List<string> Tags { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string? TagsBlob { get; set; }

        public override string ToString()
        {
            // For example, Id 3, Name "Web" and Module "Game" give "[3] Web (Game)"; a null Name
            // or Module leaves an empty spot.
            return $"[{Id}] {Name} ({Module})";
        }
    }
}
