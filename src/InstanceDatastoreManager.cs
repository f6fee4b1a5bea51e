/*
 * Manages the datastores: persisted records of directories where instances live, each with limits,
 * tags and a priority. The constructor registers the record type, and PostInit must run next,
 * because it supplies the instance manager and the virtual directory service that most methods
 * use. PostInit then mirrors every stored datastore as a virtual directory and ensures a default
 * one exists. Later calls pick a datastore for new instances, move instances between datastores,
 * validate, add, update and delete records, and recompute disk usage. Every add, update or delete
 * rewrites the record, notifies the module and re-registers the virtual directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using FileManagerPlugin;

using InstanceManagerPlugin;

using ModuleShared;

using Newtonsoft.Json;

using SQLite;

using SQLiteNetExtensions.Attributes;

namespace ADSModule;

public class InstanceDatastoreManager
{
	private readonly IDataStoreProvider data;
	private readonly IRunningTasksManager tasks;
	private readonly ILogger log;
	private readonly ModuleMain module;
	/// <summary>
	/// Set only by PostInit, so anything that lists instances or seeds the default datastore needs
	/// PostInit to have run first.
	/// </summary>
	private IVirtualDirectoryService vds;
	private LocalInstanceManager lim;

	public InstanceDatastoreManager(IDataStoreProvider data, IRunningTasksManager tasks, ILogger log, ModuleMain module)
	{
		this.data = data;
		this.tasks = tasks;
		this.log = log;
		this.module = module;
		// Registration comes before any Get, Add or Find on this record type.
		data.RegisterRecordType<InstanceDatastore>();
	}

	/// <summary>
	/// RegisterAllDatastores runs before Seed, so a default datastore created by Seed is registered
	/// by Seed itself rather than by the bulk pass.
	/// </summary>
	public void PostInit(LocalInstanceManager lim, IVirtualDirectoryService vds)
	{
		this.vds = vds;
		this.lim = lim;
		RegisterAllDatastores();
		Seed();
	}

	private void RegisterAllDatastores() => data.Get<InstanceDatastore>().ForEach(RegisterDS);

	/// <summary>
	/// The key is "Datastore-" plus the sanitised name, so renaming a datastore changes its key.
	/// With vds still null, registration and removal do nothing.
	/// </summary>
	private void RegisterDS(InstanceDatastore ds) => vds?.RegisterDirectory("Datastore-" + ds.SanitisedName, new DirectoryInfo(ds.Directory));
	private void UnregisterDS(InstanceDatastore ds) => vds?.RemoveDirectory("Datastore-" + ds.SanitisedName);

	private void Seed()
	{
		// Records with a blank directory are deleted first, so a blank entry can never match the
		// default directory in the check below.
		foreach (InstanceDatastore invalidDs in data.Get<InstanceDatastore>().Where(d => string.IsNullOrWhiteSpace(d.Directory)).ToList())
		{
			data.Delete(invalidDs);
		}
		// Passing null gives the instance store path that the internal datastore is keyed on. A
		// default record counts as present if any record has exactly this directory string.
		string defaultDir = lim.GetInstanceStorePath(null);
		if (!data.Get<InstanceDatastore>().Any(d => d.Directory == defaultDir))
		{
			// Id 1 and IsInternal mark this record as the default, which GetDefaultDatastore looks
			// up and which UpdateDatastore and DeleteDatastore protect.
			InstanceDatastore defaultDs = new InstanceDatastore
			{
				Id = 1,
				FriendlyName = "Default Datastore",
				Description = "The standard location for AMP instances, and where the ADS instance will be stored.",
				Directory = defaultDir,
				Tags = ["Local"],
				Active = true,
				IsInternal = true
			};
			data.Add(defaultDs);
			RegisterDS(defaultDs);
		}
	}

	/// <summary>
	/// Only the id and friendly name of active datastores are exposed.
	/// </summary>
	public IEnumerable<DatastoreSummary> GetDatastoreSummaries(bool includeDisabled = false) => data.Get<InstanceDatastore>().Where(d => d.Active).Select(x => new DatastoreSummary { Id = x.Id, FriendlyName = x.FriendlyName });

	/// <summary>
	/// An instance belongs to a datastore when its path lies below the datastore directory, so
	/// /srv/fast2/Inst1 is not in the datastore at /srv/fast.
	/// </summary>
	public IEnumerable<AMPInstanceBase> GetInstancesForDatastore(InstanceDatastore datastore) => lim.Instances.Where(i => i.Path.StartsWith(Path.TrimEndingDirectorySeparator(datastore.Directory) + Path.DirectorySeparatorChar));

	/// <summary>
	/// An id of -1 means "choose for me" and runs GetBestDatastore with no tag filter. An unknown
	/// id still yields Success, but with a null value, which callers such as RepairDatastore check
	/// for.
	/// </summary>
	public ActionResult<InstanceDatastore> GetDatastore(int id) => id == -1 ? GetBestDatastore() : ActionResult<InstanceDatastore>.Success(data.Get<InstanceDatastore>().FirstOrDefault(d => d.Id == id));

	public InstanceDatastore GetDefaultDatastore() => data.Get<InstanceDatastore>().FirstOrDefault(x => x.IsInternal);

	/// <summary>
	/// The filters run in a fixed order, and the first stage that leaves nothing decides the
	/// failure reason. Because Where is deferred, each Any() re-runs every filter so far, including
	/// the instance counting.
	/// </summary>
	public ActionResult<InstanceDatastore> GetBestDatastore(IEnumerable<string> CheckTags = null)
	{

		var activeDatastores = data.Get<InstanceDatastore>().Where(d => d.Active);

		if (!activeDatastores.Any())
			return ActionResult<InstanceDatastore>.FailureReason("No active datastores.");

		// Filter: Must have free space (SoftLimit = 0 means unlimited)
		activeDatastores = activeDatastores.Where(d => d.SoftLimitMB == 0 || d.CurrentUsageMB < d.SoftLimitMB);

		// A datastore with a SoftLimitMB of 500 and usage of exactly 500 is dropped. A usage of
		// -1, the value before any size calculation, passes any positive limit.
		if (!activeDatastores.Any())
			return ActionResult<InstanceDatastore>.FailureReason("No active datastores with available space.");

		if (CheckTags != null && CheckTags.Any())
		{
			// Every requested tag must be present, so tags ["Local","SSD"] reject a store tagged
			// only ["Local"]. Stores with null Tags are always rejected once tags are requested.
			activeDatastores = activeDatastores.Where(x => x.Tags != null && CheckTags.All(tag => x.Tags.Contains(tag)));

			if (!activeDatastores.Any())
				return ActionResult<InstanceDatastore>.FailureReason("No active datastores with matching the required tags.");
		}

		// Filter: Must have instance capacity (InstanceLimit = 0 means unlimited)
		activeDatastores = activeDatastores.Where(d => d.InstanceLimit == 0 || GetInstancesForDatastore(d).Count() < d.InstanceLimit);

		// OrderBy sorts ascending, so between priorities 1 and 3 the store with priority 1 wins.
		// Ties go to whichever comes first in storage order.
		if (!activeDatastores.Any())
			return ActionResult<InstanceDatastore>.FailureReason("No active datastores below their instance limit.");

		// Select the datastore with the highest priority (1 = highest)
		return ActionResult<InstanceDatastore>.Success(activeDatastores.OrderBy(x => x.Priority).FirstOrDefault());
	}

	/// <summary>
	/// Uses the same separator-terminated prefix test as GetInstancesForDatastore. If more than one
	/// directory matches, the first record in storage order wins.
	/// </summary>
	public InstanceDatastore GetDatastoreForInstance(AMPInstanceBase instance) => data.Get<InstanceDatastore>().FirstOrDefault(d => instance.Path.StartsWith(Path.TrimEndingDirectorySeparator(d.Directory) + Path.DirectorySeparatorChar));

	/// <summary>
	/// The RunningTask from RunAsync is wrapped in a completed Task, so callers get the task handle
	/// straight away while the move continues in the background.
	/// </summary>
	public Task<RunningTask> MoveInstanceToDatastoreAsync(LocalAMPInstance InstanceToMove, InstanceDatastore TargetDatastore) =>
		Task.FromResult(tasks.CreateTask("Moving Instance", $"Moving {InstanceToMove.InstanceName} to {TargetDatastore.FriendlyName}", false, false)
			.RunAsync(async t =>
			{
				try
				{
					if (InstanceToMove.Path.StartsWith(Path.TrimEndingDirectorySeparator(TargetDatastore.Directory) + Path.DirectorySeparatorChar))
					{
						t.End(TaskState.Failed, "Instance is already in the target datastore");
						return;
					}
					// The folder keeps its own last path segment, so /old/Inst1 moving to
					// /srv/fast becomes /srv/fast/Inst1.
					string newPath = Path.Combine(TargetDatastore.Directory, Path.GetFileName(InstanceToMove.Path));
					if (Directory.Exists(newPath))
					{
						t.End(TaskState.Failed, "Target datastore already contains an instance with the same name");
						return;
					}
					// The instance is stopped only once the move has passed its checks.
					if (InstanceToMove.Running)
						await InstanceToMove.Stop();

					// Busy is set for the copy and delete. It is cleared in finally whatever the
					// outcome.
					InstanceToMove.Busy = true;

					if (await CopyDirectoryWithProgressAsync(InstanceToMove.Path, newPath, t))
					{
						// The source is deleted only after every file was copied, and the path is
						// switched only after that deletion succeeds.
						Directory.Delete(InstanceToMove.Path, true);
						InstanceToMove.Path = newPath;
						t.End(TaskState.Completed);
						return;
					}
					t.End(TaskState.Failed, "Failed to copy instance to new datastore");
				}
				catch
				{
					t.End(TaskState.Failed, "Failed to copy instance to target datastore");
				}
				finally
				{
					InstanceToMove.Busy = false;
					// Instance definitions are saved on every exit path, including failures.
					InstanceToMove.ReferenceInstanceManager.SaveLocalInstances(false);
				}
			}));

	/// <summary>
	/// The file list and total size are taken once, up front. Only directories that contain files
	/// are created at the target.
	/// </summary>
	private static async Task<bool> CopyDirectoryWithProgressAsync(string path, string newPath, RunningTask task)
	{
		var filesToCopy = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
		long totalBytes = filesToCopy.Sum(f => new FileInfo(f).Length);
		long totalBytesCopied = 0;
		try
		{
			foreach (var file in filesToCopy)
			{
				// Replacing the source root with the target root maps /a/Inst1/x/y.dat to
				// /b/Inst1/x/y.dat.
				var newFilePath = file.Replace(path, newPath);
				Directory.CreateDirectory(Path.GetDirectoryName(newFilePath));

				// Create file streams
				await using (FileStream sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true))
				await using (FileStream destStream = new FileStream(newFilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
				{
					await sourceStream.CopyToAsync(destStream);
				}

				totalBytesCopied += new FileInfo(file).Length;
				// Progress is weighted by bytes. With files of 100, 300 and 600 bytes, it reads
				// 10, 40 and then 100 percent.
				task.ProgressPercent = (int)(((double)totalBytesCopied / totalBytes) * 100);
			}
			return true;
		}
		catch
		{
			// Any I/O error ends the copy and reports false, without a reason.
			return false;
		}
	}

	/// <summary>
	/// Checks run cheapest first and return at the first failure. Any exception anywhere, including
	/// from DriveInfo or reading /proc/mounts, becomes the single write-access message.
	/// </summary>
	private async Task<ActionResult> CheckDatastoreIsValid(InstanceDatastore newDatastore)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(newDatastore.FriendlyName))
				return ActionResult.FailureReason("Friendly name cannot be empty.");
			if (string.IsNullOrWhiteSpace(newDatastore.Directory))
				return ActionResult.FailureReason("Directory cannot be empty.");
			if (newDatastore.Directory.StartsWith("/dev/"))
				return ActionResult.FailureReason("You've tried to add a raw device node as a datastore. You need to mount the device mode and use the mount point as the datastore directory.");
			if (!Path.IsPathRooted(newDatastore.Directory))
				return ActionResult.FailureReason("Datastore paths must be absolute, they cannot be relative.");
			// Directories are compared as exact strings, so "/srv/ds" and "/srv/ds/" count as
			// different.
			if (data.Get<InstanceDatastore>().Any(i => i.Directory == newDatastore.Directory))
				return ActionResult.FailureReason("This directory has already been added as a datastore.");
			if (OperatingSystem.IsWindows())
			{
				if (newDatastore.Directory.StartsWith(@"\\"))
					return ActionResult.FailureReason("UNC paths (such as '\\\\server\\share') and mounted network shares cannot be used for datastore locations on Windows. To store AMP data on a remote device, you must use iSCSI or similar remote volume storage.");

				DriveInfo driveInfo = new DriveInfo(newDatastore.Directory);
				if (driveInfo.DriveFormat != "NTFS" && driveInfo.DriveFormat != "ReFS")
					return ActionResult.FailureReason("The drive must be formatted as NTFS or ReFS.");
				if (driveInfo.DriveType == DriveType.Network)
					return ActionResult.FailureReason("Network Shares cannot be used as datastore locations. To store AMP data on a remote device, you must use iSCSI or similar remote volume storage.");
				// For "C:\Users\bob\ds", the characters at index 2 to 8 are "\Users\", so a
				// profile on any drive letter is rejected.
				if (newDatastore.Directory.Length >= 9 && newDatastore.Directory.Substring(2, 7).Equals(@"\Users\", StringComparison.OrdinalIgnoreCase))
					return ActionResult.FailureReason(@"Datastores cannot be created in user profile directories. They should ideally be created in the root of a drive. E.g. D:\AMPDatastore\");

				string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				// The parent of the current profile, such as "C:\Users\", also catches profile
				// roots that are not named Users.
				string usersFolderPath = new DirectoryInfo(userProfilePath).Parent.FullName + "\\";

				if (newDatastore.Directory.StartsWith(usersFolderPath, StringComparison.OrdinalIgnoreCase))
					return ActionResult.FailureReason("Datastores cannot be created in user profile directories.");
			}
			else if (OperatingSystem.IsLinux())
			{
				string[] mounts = await File.ReadAllLinesAsync("/proc/mounts");
				// The second field of a /proc/mounts line is the mount point. The directory lies on
				// the deepest mount point that holds it.
				string line = mounts.Where(x => (newDatastore.Directory.TrimEnd('/') + "/").StartsWith(x.Split(' ')[1].TrimEnd('/') + "/")).MaxBy(x => x.Split(' ')[1].Length);
				// Appending "/" stops /mnt/data from matching /mnt/data2, and the root mount "/"
				// trims to "" and matches everything. For /mnt/data/ds, with mounts "/" and
				// "/mnt/data", the longer /mnt/data is chosen.
				if (line != null)
				{
					var lineSplit = line.Split(' ');
					if (lineSplit.Length >= 3 && lineSplit[2].Equals("cifs", StringComparison.OrdinalIgnoreCase))
						return ActionResult.FailureReason("SMB shares cannot be used as datastore locations. To store AMP data on a remote device, you must use iSCSI or similar remote volume storage.");
				}
			}
			// The directory of the test path is the datastore directory itself. It is created if
			// missing and rejected if it already has any entry.
			string testPath = Path.Combine(newDatastore.Directory, "test.file");
			string testDir = Path.GetDirectoryName(testPath);
			if (!Directory.Exists(testDir))
				Directory.CreateDirectory(testDir);
			else
			{
				if (Directory.EnumerateFileSystemEntries(testDir).Any())
					return ActionResult.FailureReason("The new datastore directory already contains files/folders. Please remove them before using this datastore directory, or select a different directory.");
			}
			// Writing and then deleting a probe file proves write access before the record is
			// stored.
			await File.WriteAllTextAsync(testPath, newDatastore.FriendlyName);
			File.Delete(testPath);
		}
		catch
		{
			return ActionResult.FailureReason("Unable to write to provided datastore directory. Check that the user AMP is running as has full read/write/execute access to that directory.");
		}
		return ActionResult.Success;
	}

	/// <summary>
	/// Rebuilds instance records from folders found in a datastore. A missing datastore directory
	/// counts as completed, with nothing to do.
	/// </summary>
	public RunningTask RepairDatastore(int DatastoreId)
	{
		var datastore = GetDatastore(DatastoreId).Result;
		if (datastore == null)
			return RunningTask.FailureReason("No such datastore with this ID.");
		return tasks.CreateTask("Repairing Datastore", datastore.FriendlyName, true, true).RunAsync(async t =>
		{
			var dsInstances = this.GetInstancesForDatastore(datastore);

			DirectoryInfo ds = new DirectoryInfo(datastore.Directory);

			if (!ds.Exists)
			{
				t.End(TaskState.Completed);
				return;
			}

			// A folder is a candidate when it holds an AMPConfig.conf file and its name matches no
			// known instance in this datastore.
			var potentialInstances = ds.GetDirectories().Where(d => !dsInstances.Any(i => i.InstanceName == d.Name) && d.GetFiles("AMPConfig.conf").Any()).ToList();

			foreach (var instance in potentialInstances)
			{
				// Cancellation is checked between attachments, so instances attached before it
				// stay attached.
				if (t.CancelPending)
				{
					t.End(TaskState.Cancelled);
					return;
				}
				// The first failed attachment ends the task as Failed, and later candidates are
				// not tried.
				var result = await lim.AttachInstance(instance.FullName, null, "", true);
				if (result.Status == false)
				{
					t.End(TaskState.Failed, $"Failed to attatch instance {instance.Name}: {result.Reason}");
					return;
				}
			}

			t.End(TaskState.Completed);
		});
	}

	/// <summary>
	/// The record is stored only after validation passes.
	/// </summary>
	public async Task<ActionResult> AddDatastore(InstanceDatastore newDatastore)
	{
		var result = await CheckDatastoreIsValid(newDatastore);
		if (!result.Status)
			return result;

		data.Add(newDatastore);
		// The module is notified before the virtual directory is registered.
		module.UpdateLocalDatastores();
		RegisterDS(newDatastore);
		return ActionResult.Success;
	}

	public IEnumerable<InstanceDatastore> GetDatastores() => data.Get<InstanceDatastore>();

	/// <summary>
	/// Validation runs only when a non-internal datastore changes its directory. Renames and limit
	/// changes skip the filesystem checks.
	/// </summary>
	public async Task<ActionResult> UpdateDatastore(InstanceDatastore updatedDatastore)
	{
		var existing = data.Find<InstanceDatastore>(updatedDatastore.Id);
		if (existing == null)
			return ActionResult.FailureReason($"No such datastore with id {updatedDatastore.Id}");
		if (existing.IsInternal)
		{
			if (existing.FriendlyName != updatedDatastore.FriendlyName || existing.Description != updatedDatastore.Description || existing.Directory != updatedDatastore.Directory)
				return ActionResult.FailureReason("Cannot change the name, description or directory of the default datastore.");
			// Forced back to true so an update can never turn the default datastore into a
			// deletable one.
			updatedDatastore.IsInternal = true;
		}
		else if (existing.Directory != updatedDatastore.Directory)
		{
			var result = await CheckDatastoreIsValid(updatedDatastore);
			if (!result.Status)
				return result;
		}
		// Negative limits become 0, which means unlimited.
		updatedDatastore.InstanceLimit = Math.Max(0, updatedDatastore.InstanceLimit);
		// Usage is kept from the stored record because only the size calculation sets it.
		updatedDatastore.CurrentUsageMB = existing.CurrentUsageMB;
		// Unregistered once the update is accepted, because the sanitised name, and with it the
		// virtual directory key, may change.
		UnregisterDS(existing);
		data.Update(updatedDatastore);
		module.UpdateLocalDatastores();
		RegisterDS(updatedDatastore);
		return ActionResult.Success;
	}

	/// <summary>
	/// The default datastore and any datastore that still holds instances are refused.
	/// </summary>
	public ActionResult DeleteDatastore(int id)
	{
		var existing = data.Find<InstanceDatastore>(id);
		if (existing == null)
			return ActionResult.FailureReason($"No such datastore with id {id}");
		if (existing.IsInternal)
			return ActionResult.FailureReason("Internal/Default datastores cannot be deleted, only disabled.");
		// Membership is decided by path prefix, so this covers every instance under the directory,
		// whatever datastore it was created in.
		if (GetInstancesForDatastore(existing).Any())
			return ActionResult.FailureReason("This datastore cannot be deleted while it still contains instances.");
		data.Delete(existing);
		module.UpdateLocalDatastores();
		UnregisterDS(existing);
		return ActionResult.Success;
	}

	/// <summary>
	/// Fire-and-forget, so the result and any failure are seen only in the task and the log.
	/// </summary>
	public void UpdateDatastoreSizesInBackground() => Task.Run(CalculateAllDatastoreSizesAsync);

	public async Task<ActionResult> CalculateAllDatastoreSizesAsync()
	{
		// One task covers all datastores. Each datastore's description is pushed before its scan.
		var task = tasks.CreateTask("Calculating datastore sizes...", "", false, true);

		var datastores = data.Get<InstanceDatastore>();
		foreach (var datastore in datastores)
		{
			task.Description = $"Calculating datastore sizes for {datastore.FriendlyName}...";
			task.PushUpdates();
			try
			{
				var result = await CalculateDatastoreSizeAsync(datastore);
				// A failure stops the loop, so later datastores keep their previous usage figures.
				if (!result.Status)
				{
					task.End(TaskState.Cancelled);
					return ActionResult.Success;
				}
			}
			catch (Exception ex)
			{
				// An exception also stops the loop, and its datastore is named in the failure
				// reason.
				log.WriteException(ex);
				task.End(TaskState.Failed);
				return ActionResult.FailureReason($"Unable to calculate datastore size for {datastore.FriendlyName}");
			}
		}

		task.End(TaskState.Completed);
		return ActionResult.Success;
	}

	/// <summary>
	/// Returns the task at once while the scan runs on the thread pool. An unknown id returns null,
	/// not a failed task.
	/// </summary>
	public RunningTask RequestDatastoreSizeCalculation(int datastoreId)
	{
		var datastore = data.Find<InstanceDatastore>(datastoreId);
		if (datastore == null) return null;

		var task = tasks.CreateTask("Calculating datastore size...", "", true, true);

		// Run the calculation in the background
		_ = Task.Run(async () =>
		{
			try
			{
				await CalculateDatastoreSizeAsync(datastore, task);
				task.End(TaskState.Completed);
			}
			catch (Exception ex)
			{
				log.WriteException(ex);
				task.End(TaskState.Failed);
			}
		});

		return task;
	}

	/// <summary>
	/// A datastore with no instances stores a usage of 0.
	/// </summary>
	private async Task<ActionResult> CalculateDatastoreSizeAsync(InstanceDatastore datastore, RunningTask progressTask = null)
	{
		var instances = GetInstancesForDatastore(datastore);

		long totalSize = 0;
		// The counter starts at 1, so the progress shown is for the instance being scanned. With 4
		// instances, the second reads "2/4" and 50 percent.
		int instancesProcessed = 1;

		foreach (var instance in instances)
		{
			if (progressTask != null)
			{
				if (progressTask.CancelPending)
					return ActionResult.FailureReason("Size recalculation was cancelled by the user.");

				int progressPercent = (int)((double)instancesProcessed / instances.Count() * 100);

				progressTask.IsIndeterminate = false;
				progressTask.Description = $"Calculating Instance {instancesProcessed}/{instances.Count()} - {instance.InstanceName}...";
				progressTask.ProgressPercent = progressPercent;
			}

			// Each instance's own DiskUsageMB is updated as the datastore total grows.
			instance.DiskUsageMB = await CalculateInstanceSizeMBAsync(instance);
			totalSize += instance.DiskUsageMB;

			instancesProcessed++;
		}

		// The total is persisted only after every instance has been scanned.
		datastore.CurrentUsageMB = totalSize;
		data.Update(datastore);

		return ActionResult.Success;
	}

	/// <summary>
	/// Walks the tree with an explicit stack, not recursion. Unreadable directories, files and
	/// attributes are skipped silently and add nothing to the total.
	/// </summary>
	private async Task<int> CalculateInstanceSizeMBAsync(AMPInstanceBase instance)
	{
		try
		{
			long size = 0;

			async Task CalculateDirectorySizeAsync(string directoryPath)
			{
				var stack = new Stack<string>();

				stack.Push(directoryPath);

				while (stack.Count > 0)
				{
					var currentDir = stack.Pop();
					var files = Array.Empty<string>();
					try
					{
						files = Directory.GetFiles(currentDir);
					}
					catch
					{
					}
					foreach (var file in files)
					{
						try
						{
							var attributes = File.GetAttributes(file);

							// Files that are reparse points, such as symbolic links, add nothing,
							// so linked data is not counted.
							if (!attributes.HasFlag(FileAttributes.ReparsePoint))
							{
								var fileInfo = new FileInfo(file);
								size += fileInfo.Length;
							}
						}
						catch
						{
						}

					}

					var subDirs = Array.Empty<string>();
					try
					{
						subDirs = Directory.GetDirectories(currentDir);
					}
					catch
					{
					}

					foreach (var subDir in subDirs)
					{
						try
						{
							// Linked or junctioned subdirectories are never pushed, which also
							// keeps link cycles from making the walk endless.
							var attributes = File.GetAttributes(subDir);

							// Skip junctions and symbolic links
							if (!attributes.HasFlag(FileAttributes.ReparsePoint))
							{
								stack.Push(subDir);
							}
						}
						catch
						{
						}
					}
				}
			}

			await CalculateDirectorySizeAsync(instance.Path);
			// Integer division truncates, so 1,572,864 bytes reports 1 MB and anything under 1 MiB
			// reports 0.
			return (int)(size / (1024 * 1024)); // Convert to MB

		}
		catch (Exception ex)
		{
			log.Warning($"Unable to calculate instance size for {instance.InstanceName} ({instance.InstanceID})");
			log.WriteException(ex);
			// Any exception is logged and counted as 0 MB.
			return 0;
		}
	}

	[Serializable]
	[Table("InstanceDatastores")]
	public class InstanceDatastore
	{
		/// <summary>
		/// Id is assigned by SQLite on insert. The seeded default datastore sets it to 1 itself.
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public string FriendlyName { get; set; }
		public string Description { get; set; }
		public string Directory { get; set; }
		/// <summary>
		/// The pattern matches every character other than ASCII letters, digits, hyphen and
		/// underscore. The result forms the virtual directory key.
		/// </summary>
		public string SanitisedName => FriendlyName.RegexReplace(@"[^A-Za-z0-9-_]", "");
		public long SoftLimitMB { get; set; }
		/// <summary>
		/// Stays at -1 until a size calculation has run, and -1 passes any positive soft limit in
		/// GetBestDatastore.
		/// </summary>
		public long CurrentUsageMB { get; set; } = -1;
		public int InstanceLimit { get; set; } // 0 = unlimited
		public int Priority { get; set; } // 1 = highest priority
		public bool Active { get; set; }
		/// <summary>
		/// SQLite-Net Extensions stores Tags serialised into the TagsBlob column. JsonIgnore keeps
		/// that raw column out of JSON output.
		/// </summary>
		[TextBlob(nameof(TagsBlob))]
		public List<string> Tags { get; set; }
		[JsonIgnore]
		public string TagsBlob { get; set; }
		public bool IsInternal { get; set; }
		public override string ToString() => $"({Id}) {FriendlyName} - {Directory}";
	}
}
