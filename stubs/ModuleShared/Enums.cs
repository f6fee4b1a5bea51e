// Stand-in for the host program's library (ModuleShared): enumerations.
namespace ModuleShared;

[Flags] public enum SupportedOS { None = 0, Windows = 1, Linux = 2, All = Windows | Linux }
[Flags] public enum Architecture { None = 0, x86_64 = 1, AArch64 = 2 }
[Flags] public enum LicenceFeatures { None = 0, Overlays = 1, Templates = 2, Deploy = 4, ADS = 8, Multinode = 16, ProductionReady = 32, Commercial = 64, DeploymentManager = 128 }
public enum AMPReleaseStreams { StableRelease, Live }
public enum MessageClass { Detailed }
public enum CommunicationTarget { Plugin }
[Flags] public enum AMPPermission { None = 0, ConfigureInstances = 1, CreateNewInstances = 2 }
[Flags] public enum ADSPermission { None = 0, DeployTemplates = 1 }
public enum ApplicationState { Undiscovered, Indeterminate, Stopped, Ready, Sleeping, Restarting, Starting, Stopping, Failed, AwaitingUserInput }
public enum AMPExitCode { Error, StopRequested, KillRequested, RebootRequired, UpdateRequired, AutoUpdateRequired }
public enum Module { Minecraft, GenericModule }

public enum StartupMode
{
    Update_Start, Update_Stop, Install_Start, Install_OR_Update_AND_Stop,
    ExportAppAndCloneToNewInstance, ExportAppAndCloneDoNotStart, ExportAppAndRestoreToExistingInstance, ExportAppAndFinishInstance,
    PerformInitialStartAndStop, InstallFromScratch
}
