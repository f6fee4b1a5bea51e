/*
 * Moves a local instance to a remote manager. The local instance is stopped and marked busy, the
 * target creates an instance from it, the target's list is refreshed and must contain the same
 * instance ID, and then every file under the instance directory is zipped into a timestamped
 * archive in that directory. BuildFileList supplies the files through a depth-limited walk, and
 * Busy is reset in finally on every exit.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace ADSModule
{
    internal class InstanceTransferAgent
    {
        /// <summary>
        /// Depth-first walk using an explicit stack, with depth counted as path segments beyond
        /// Parent. For example, with Parent /srv/a, the directory /srv/a/b/c has depth 2. A
        /// directory's subdirectories are pushed only while its depth is at most MaxDepth, so files
        /// one level past the limit are still collected but nothing deeper is.
        /// </summary>
        private void PrepareFileListForDirectory(DirectoryInfo Parent, List<FileInfo> FileList, int MaxDepth = 8, ModuleShared.RunningTask task = null)
        {
            //Count the number of segments in the current path to compare to the directory depth.
            int StartingPath = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;
            //Stack to track all directories
            Stack<DirectoryInfo> DirectoryStack = new Stack<DirectoryInfo>();

            DirectoryStack.Push(Parent);

            while (DirectoryStack.Count != 0)
            {
                // Cancellation stops the walk between directories and leaves whatever FileList
                // already holds.
                if (task != null && task.CancelPending)
                    return;
                DirectoryInfo Dir = DirectoryStack.Pop();
                if (Dir.FullName.Split(Path.DirectorySeparatorChar).Length - StartingPath <= MaxDepth)
                    Dir.EnumerateDirectories().ForEach(DirectoryStack.Push);

                FileList.AddRange(Dir.EnumerateFiles());
            }
        }

        public IEnumerable<FileInfo> BuildFileList(RunningTask task, DirectoryInfo SourcePath, int MaxDepth = 8)
        {
            List<FileInfo> FileList = new List<FileInfo>();

            PrepareFileListForDirectory(SourcePath, FileList, MaxDepth, task);

            return FileList;
        }

        public async Task<ActionResult> CopyLocalInstanceToTarget(
            LocalAMPInstance local,
            RemoteInstanceManager target,
            bool keepExistingId,
            bool andDeleteLocalWhenDone)
        {
            try
            {
                // The instance is stopped before its files are read, and Busy stays set until the
                // finally block.
                await local.Stop();
                local.Busy = true;
                ActionResult results = await target.CreateInstance(local, PostCreateAppActions.None);
                if (!results.Status)
                {
                    return results;
                }
                results = await target.UpdateInstances();
                if (!results.Status)
                {
                    return results;
                }
                // A successful create is not trusted alone; the refreshed list must contain the
                // local instance's ID.
                if (!target.Instances.Any(i => i.InstanceID == local.InstanceID))
                {
                    return ActionResult.FailureReason("Failed to find the new instance on the remote target.");
                }
                // The archive is written inside local.Path, so the walk below will list it. It is
                // skipped by an ordinal full-path comparison.
                string ZipFilePath = Path.Combine(local.Path, $"{local.InstanceID}-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}.zip");
                string zipFullPath = Path.GetFullPath(ZipFilePath);
                await using FileStream zipFileStream = new(ZipFilePath, FileMode.Create);
                using (ZipArchive archive = new(zipFileStream, ZipArchiveMode.Create))
                {
                    // Walk the path and copy all of the files to the zip.
                    var fileList = BuildFileList(null, new DirectoryInfo(local.Path)).ToList();
                    foreach (FileInfo fileInfo in fileList)
                    {
                        if (string.Equals(fileInfo.FullName, zipFullPath, StringComparison.Ordinal))
                            continue;
                        // Entry names are relative to local.Path with the separator dropped. For
                        // example, /srv/x/a/b.txt under /srv/x becomes a/b.txt.
                        var entry = archive.CreateEntry(fileInfo.FullName[(local.Path.Length + 1)..]);
                        await using var entryStream = entry.Open();
                        await using var fileStream = fileInfo.OpenRead();
                        await fileStream.CopyToAsync(entryStream);
                    }
                    return null;
                }
            }
            finally
            {
                local.Busy = false;
            }
        }
    }
}
