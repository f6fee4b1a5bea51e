// Stand-in for the host program's smaller plug-in libraries (FileManagerPlugin, steamcmdplugin).
using System.Collections.Concurrent;
using ModuleShared;

namespace FileManagerPlugin
{
    public interface IVirtualDirectoryService
    {
        IDictionary<string, DirectoryInfo> Directories { get; }
        void RegisterDirectory(string name, DirectoryInfo directory);
        void RemoveDirectory(string name);
        void RegisterRange(IEnumerable<KeyValuePair<string, DirectoryInfo>> directories);
    }

    /// <summary>The file manager's named folders: a dictionary.</summary>
    public class VirtualDirectoryService(ILogger log) : IVirtualDirectoryService
    {
        public IDictionary<string, DirectoryInfo> Directories { get; } = new ConcurrentDictionary<string, DirectoryInfo>();

        public void RegisterDirectory(string name, DirectoryInfo directory) => Directories[name] = directory;

        public void RemoveDirectory(string name) => Directories.Remove(name);

        public void RegisterRange(IEnumerable<KeyValuePair<string, DirectoryInfo>> directories)
        {
            foreach (var directory in directories.ToList())
                RegisterDirectory(directory.Key, directory.Value);
        }
    }
}

namespace steamcmdplugin
{
    /// <summary>The host's SteamCMD helper; the module holds a field of it and calls nothing on it.</summary>
    public class Steamcmdhelper { }
}
