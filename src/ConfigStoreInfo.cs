/*
 * Describes a config repository and builds its clone and archive addresses from the owner,
 * repository and branch names.
 */
namespace ADSModule {
    public class ConfigStoreInfo {
        public string OriginalRepoName { get; set; }
        public string OwnerName { get; set; }
        public string RepoName { get; set; }
        public string BranchName { get; set; }
        public string TargetDirName { get; set; }
        public string MirrorGitUrl { get; set; }
        public string MirrorZipUrl { get; set; }
        /// <summary>
        /// Uses the mirror address whenever it is non-null, even an empty one; otherwise falls back
        /// to the GitHub clone address.
        /// </summary>
        public string GitUrl { get => MirrorGitUrl ?? GitHubGitUrl; }
        public string GitHubGitUrl { get => $"https://github.com/{OwnerName}/{RepoName}.git"; }
        public string GitHubZipUrl { get => $"https://github.com/{OwnerName}/{RepoName}/archive/refs/heads/{BranchName}.zip"; }

        public override string ToString() {
            return OriginalRepoName;
        }
    }
}
