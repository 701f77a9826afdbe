/*
 * Declares the enumerations that the installer shares: journal phases, target architectures, file
 * access profiles, operations, subsystems, exit codes, overall states, registry value kinds and
 * views, and IIS runtime and version classifications.
 */
namespace TorlaRo;

/// <summary>
/// Values follow declaration order, so Created is 0 and Committed is 8; adding a member anywhere
/// but the end renumbers every member after it.
/// </summary>
internal enum InstallerJournalPhase
{
    Created,
    SuspensionPrepared,
    Suspended,
    Deregistered,
    SelectorUpdated,
    Resumed,
    RolledBack,
    RecoveryRequired,
    Committed
}

internal enum TargetArchitecture
{
    X86,
    X64
}

internal enum InstallerAccessProfile
{
    Private,

    PublicRead
}

internal enum InstallerOperation
{
    Preflight,
    CaptureSuspend,
    Deregister,
    UninstallDeregister,
    UninstallRollback,
    Resume,
    Rollback,
    Commit,
    SelectorSwitch,
    SelectorRemove
}

internal enum InstallerSubsystem
{
    CoreAgent,
    Iis,
    WindowsServices,
    ProfilerSelector,
    Firewall,
    ComRegistration
}

/// <summary>
/// Each member has an explicit value, so reordering or inserting members leaves these numbers
/// unchanged, and Success is zero.
/// </summary>
internal enum InstallerExitCode
{
    Success = 0,
    InvalidCommand = 2,
    InvalidJournal = 3,
    UnsafeState = 20,
    OutcomePersistenceFailure = 21
}

internal enum InstallerOverallState
{
    NotApplicable,
    Configured,
    NeedsAttention,
    RecoveryRequired,
    Unknown
}

internal enum InstallerRegistryValueKind
{
    None,
    String,
    ExpandString,
    MultiString,
    Binary,
    Dword,
    Qword
}

internal enum InstallerRegistryView
{
    Registry64,
    Registry32
}

internal enum IisRuntimeFamily
{
    Unknown,
    Framework4,
    CoreClr,
    LegacyClr2,
    Ambiguous
}

internal enum IisVersionDisposition
{
    Supported,
    Unsupported,
    Unverified
}
