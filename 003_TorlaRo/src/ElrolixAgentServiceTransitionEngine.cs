/*
 * Keeps one Windows service consistent across an installer transition. Capture records the
 * service's configuration and running state in a snapshot signed by the integrity service.
 * Suspend, Resume, CompensateResume and Rollback each verify that snapshot before acting. Every
 * step queries the live service through the native API and checks its type, start type, account,
 * executable and exact command line before starting or stopping it. Steps that change the running
 * state query again at the end to confirm it. Suspend stops the captured service; Resume requires
 * the Agent3 executable and starts it when needed; CompensateResume and Rollback return to the
 * captured running state.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TorlaRo;

internal sealed class ElrolixAgentServiceTransitionEngine : IElrolixAgentServiceTransitionEngine
{
    /// <summary>
    /// Used as a path segment below and as the first field of SnapshotBytes, so changing it makes
    /// every earlier snapshot fail verification.
    /// </summary>
    private const string ServiceName = "ElrolixAgent";
    private const string LocalSystemAccount = "LocalSystem";
    /// <summary>
    /// These are the Win32 service-type and start-type codes for own process, auto start, demand
    /// start and disabled. Only auto start is accepted for the incoming service.
    /// </summary>
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceAutoStart = 0x00000002;
    private const uint ServiceDemandStart = 0x00000003;
    private const uint ServiceDisabled = 0x00000004;
    /// <summary>
    /// Passed unchanged to both Authenticate and Verify; any change here invalidates snapshots
    /// created with the old value.
    /// </summary>
    private const string AuthenticationDomain = "elrolix-apm-agent-service:v1\0";
    /// <summary>
    /// Applied to every Start and Stop call the engine makes.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
    private readonly InstallerIntegrityService integrityService;
    private readonly IElrolixAgentServiceNativeApi nativeApi;
    /// <summary>
    /// The three expected executables are made canonical once in the constructor and later compared
    /// case-insensitively.
    /// </summary>
    private readonly string incomingExecutablePath;
    private readonly string legacyExecutablePath;
    private readonly string legacyX86ExecutablePath;

    public ElrolixAgentServiceTransitionEngine(
        InstallerIntegrityService integrityService,
        IElrolixAgentServiceNativeApi? nativeApi = null,
        string? incomingExecutablePath = null,
        string? legacyExecutablePath = null,
        string? legacyX86ExecutablePath = null)
    {
        this.integrityService = integrityService;
        // A null native API falls back to the real implementation.
        this.nativeApi = nativeApi ?? new ElrolixAgentServiceNativeApi();

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Throws only when a default path would have to be built from a missing folder. The 64-bit
        // Program Files folder is needed if the incoming or legacy path is not supplied, and the
        // x86 folder only if the legacy x86 path is not supplied.
        if ((string.IsNullOrWhiteSpace(programFiles) && (incomingExecutablePath is null || legacyExecutablePath is null)) ||
            (string.IsNullOrWhiteSpace(programFilesX86) && legacyX86ExecutablePath is null))
        {
            throw new InvalidOperationException("The fixed Agent service installation root is unavailable.");
        }

        // The incoming executable sits in the Agent3 subfolder; both legacy executables sit
        // directly in the ElrolixAgent folder.
        this.incomingExecutablePath = CanonicalExpectedPath(incomingExecutablePath ?? Path.Combine(
            programFiles,
            "Elrolix",
            ServiceName,
            "Agent3",
            "ElrolixAgent.exe"));
        this.legacyExecutablePath = CanonicalExpectedPath(legacyExecutablePath ?? Path.Combine(
            programFiles,
            "Elrolix",
            ServiceName,
            "ElrolixAgent.exe"));
        this.legacyX86ExecutablePath = CanonicalExpectedPath(legacyX86ExecutablePath ?? Path.Combine(
            programFilesX86,
            "Elrolix",
            ServiceName,
            "ElrolixAgent.exe"));
    }

    public ElrolixAgentServiceSnapshot Capture()
    {
        // When no service is found, the result is a signed empty snapshot with Existed false,
        // which later steps read as an originally absent service.
        if (!nativeApi.TryQuery(out var configuration, out var initialState))
        {
            return Authenticate(new ElrolixAgentServiceSnapshot());
        }

        // A successful query with a missing part is treated as corrupt data, not as absence.
        var queriedConfiguration = configuration
            ?? throw new InvalidDataException("The Agent service configuration capture is incomplete.");
        var queriedState = initialState
            ?? throw new InvalidDataException("The Agent service state capture is incomplete.");
        // The source service may use any of the three expected executables and auto, demand or
        // disabled start.
        var executablePath = ValidateSourceConfiguration(queriedConfiguration);
        // A running service that refuses stop is rejected now, because Suspend will have to stop
        // it.
        if (queriedState.IsRunning && !queriedState.CanStop)
        {
            throw new InvalidDataException("The running Agent service cannot be stopped safely.");
        }

        return Authenticate(new ElrolixAgentServiceSnapshot
        {
            Existed = true,
            WasRunning = queriedState.IsRunning,
            CanStop = queriedState.CanStop,
            ServiceType = queriedConfiguration.ServiceType,
            StartType = queriedConfiguration.StartType,
            AccountName = queriedConfiguration.AccountName,
            BinaryPath = queriedConfiguration.BinaryPath,
            ExecutablePath = executablePath
        });
    }

    public void Suspend(ElrolixAgentServiceSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        // For an originally absent service, any service found now is an error.
        if (!snapshot.Existed)
        {
            EnsureAbsent();
            return;
        }

        // The configuration must still equal the captured one. A service that was stopped at
        // capture and is running now is rejected as a state change.
        var (configuration, state) = QueryRequired();
        ValidateCapturedConfiguration(snapshot, configuration);
        if ((!snapshot.WasRunning && state.IsRunning) || (state.IsRunning && !state.CanStop))
        {
            throw new InvalidDataException("The Agent service running state changed after capture.");
        }

        if (state.IsRunning)
        {
            nativeApi.Stop(ServiceTimeout);
        }

        // Queries again and throws IOException if the service is still running.
        EnsureRunningState(expectedRunning: false);
    }

    public void Resume(ElrolixAgentServiceSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        var (configuration, state) = QueryRequired();
        // The service must now point at the Agent3 executable with auto start, whatever it used
        // before.
        ValidateIncomingConfiguration(configuration);

        // A service that was absent before is treated as a fresh install and started. For example,
        // Existed true and WasRunning false leave it stopped, and a running one is stopped.
        var expectedRunning = !snapshot.Existed || snapshot.WasRunning;
        if (expectedRunning && !state.IsRunning)
        {
            nativeApi.Start(ServiceTimeout);
        }
        else if (!expectedRunning && state.IsRunning)
        {
            nativeApi.Stop(ServiceTimeout);
        }

        EnsureRunningState(expectedRunning);
    }

    public void CompensateResume(ElrolixAgentServiceSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        // If the service is gone there is nothing to compensate.
        if (!nativeApi.TryQuery(out var configuration, out var state))
        {
            return;
        }

        var queriedConfiguration = configuration
            ?? throw new InvalidDataException("The Agent service compensation configuration is incomplete.");
        var queriedState = state
            ?? throw new InvalidDataException("The Agent service compensation state is incomplete.");
        // An unchanged captured configuration means the replacement never took effect, so only the
        // captured running state is restored, and it is not queried again afterwards.
        if (snapshot.Existed && MatchesCapturedConfiguration(snapshot, queriedConfiguration))
        {
            RestoreRunningState(snapshot.WasRunning, queriedState);
            return;
        }

        // Otherwise the service must be the Agent3 one; it is stopped and confirmed stopped.
        ValidateIncomingConfiguration(queriedConfiguration);
        if (queriedState.IsRunning)
        {
            nativeApi.Stop(ServiceTimeout);
        }

        EnsureRunningState(expectedRunning: false);
    }

    public void Rollback(ElrolixAgentServiceSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        if (!snapshot.Existed)
        {
            EnsureAbsent();
            return;
        }

        var (configuration, state) = QueryRequired();
        // Rollback of the running state requires the configuration to have already been put back
        // to the captured values.
        if (!MatchesCapturedConfiguration(snapshot, configuration))
        {
            throw new InvalidDataException("The source Agent service was not restored before state rollback.");
        }

        RestoreRunningState(snapshot.WasRunning, state);
        EnsureRunningState(snapshot.WasRunning);
    }

    /// <summary>
    /// Returns the canonical executable path. The first command-line argument is resolved on disk
    /// and must equal one of the three expected paths.
    /// </summary>
    private string ValidateSourceConfiguration(WindowsServiceConfiguration configuration)
    {
        ValidateServiceContract(configuration, allowSourceStartType: true);
        var arguments = SplitCommandLine(configuration.BinaryPath);
        var executablePath = CanonicalExistingPath(arguments[0]);
        if (!PathEquals(executablePath, incomingExecutablePath) &&
            !PathEquals(executablePath, legacyExecutablePath) &&
            !PathEquals(executablePath, legacyX86ExecutablePath))
        {
            throw new InvalidDataException("The Agent service executable is outside the reviewed product roots.");
        }

        ValidateArguments(arguments);
        return executablePath;
    }

    private void ValidateIncomingConfiguration(WindowsServiceConfiguration configuration)
    {
        // Unlike the source check, only auto start and only the Agent3 executable are accepted.
        ValidateServiceContract(configuration, allowSourceStartType: false);
        var arguments = SplitCommandLine(configuration.BinaryPath);
        var executablePath = CanonicalExistingPath(arguments[0]);
        if (!PathEquals(executablePath, incomingExecutablePath))
        {
            throw new InvalidDataException("The replacement Agent service does not target Agent3.");
        }

        ValidateArguments(arguments);
    }

    private static void ValidateServiceContract(
        WindowsServiceConfiguration configuration,
        bool allowSourceStartType)
    {
        // Auto start always passes; demand and disabled pass only for the source. For example, an
        // incoming service with start type 3 is rejected.
        var startTypeAllowed = configuration.StartType == ServiceAutoStart ||
            (allowSourceStartType && configuration.StartType is ServiceDemandStart or ServiceDisabled);
        // Also rejects launch-protected services and any account other than LocalSystem, compared
        // case-insensitively.
        if (configuration.ServiceType != ServiceWin32OwnProcess ||
            !startTypeAllowed ||
            configuration.LaunchProtected ||
            !string.Equals(configuration.AccountName, LocalSystemAccount, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The Agent service configuration is outside the reviewed contract.");
        }
    }

    private static void ValidateArguments(IReadOnlyList<string> arguments)
    {
        // The command line must be exactly the executable followed by agent, -c and false,
        // compared case-sensitively.
        if (arguments.Count != 4 ||
            !string.Equals(arguments[1], "agent", StringComparison.Ordinal) ||
            !string.Equals(arguments[2], "-c", StringComparison.Ordinal) ||
            !string.Equals(arguments[3], "false", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Agent service command arguments changed unexpectedly.");
        }
    }

    private void ValidateCapturedConfiguration(
        ElrolixAgentServiceSnapshot snapshot,
        WindowsServiceConfiguration configuration)
    {
        if (!MatchesCapturedConfiguration(snapshot, configuration))
        {
            throw new InvalidDataException("The Agent service configuration changed after capture.");
        }
    }

    /// <summary>
    /// Reports a mismatch as false instead of throwing. BinaryPath is compared ordinally, so a
    /// difference only in letter case counts as changed, while the account name ignores case.
    /// </summary>
    private bool MatchesCapturedConfiguration(
        ElrolixAgentServiceSnapshot snapshot,
        WindowsServiceConfiguration configuration)
    {
        if (!snapshot.Existed ||
            configuration.LaunchProtected ||
            configuration.ServiceType != snapshot.ServiceType ||
            configuration.StartType != snapshot.StartType ||
            !string.Equals(configuration.AccountName, snapshot.AccountName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(configuration.BinaryPath, snapshot.BinaryPath, StringComparison.Ordinal))
        {
            return false;
        }

        // The executable is also resolved on disk again and must equal the captured canonical
        // path. Exceptions from that resolution are not caught here.
        var arguments = SplitCommandLine(configuration.BinaryPath);
        return PathEquals(CanonicalExistingPath(arguments[0]), snapshot.ExecutablePath) &&
            ArgumentsMatch(arguments);
    }

    /// <summary>
    /// Acts only when the current and expected states differ and does not confirm the result.
    /// Rollback confirms it afterwards; CompensateResume does not.
    /// </summary>
    private void RestoreRunningState(bool expectedRunning, WindowsServiceState state)
    {
        if (expectedRunning && !state.IsRunning)
        {
            nativeApi.Start(ServiceTimeout);
        }
        else if (!expectedRunning && state.IsRunning)
        {
            nativeApi.Stop(ServiceTimeout);
        }
    }

    private void EnsureAbsent()
    {
        // Any successful query counts as present, even one with missing parts.
        if (nativeApi.TryQuery(out _, out _))
        {
            throw new InvalidDataException("An unexpected Agent service exists for an originally clean system.");
        }
    }

    private void EnsureRunningState(bool expectedRunning)
    {
        var state = QueryRequired().State;
        if (state.IsRunning != expectedRunning)
        {
            // Uses IOException, unlike the InvalidDataException thrown by the validators.
            throw new IOException("The Agent service did not retain the required running state.");
        }
    }

    private (WindowsServiceConfiguration Configuration, WindowsServiceState State) QueryRequired()
    {
        // An absent service and an incomplete query both end in the same exception.
        if (!nativeApi.TryQuery(out var configuration, out var state) ||
            configuration is null ||
            state is null)
        {
            throw new InvalidDataException("The required Agent service is unavailable.");
        }

        return (configuration, state);
    }

    /// <summary>
    /// The signature covers SnapshotBytes, which leaves out ConfigurationAuthentication, so the
    /// signed bytes are the same before and after the field is set.
    /// </summary>
    private ElrolixAgentServiceSnapshot Authenticate(ElrolixAgentServiceSnapshot snapshot) =>
        snapshot with
        {
            ConfigurationAuthentication = integrityService.Authenticate(
                AuthenticationDomain,
                SnapshotBytes(snapshot))
        };

    private void ValidateSnapshot(ElrolixAgentServiceSnapshot snapshot)
    {
        // The signature must be exactly 64 characters before Verify is called. It is checked
        // against the snapshot with that field cleared, which yields the same bytes Authenticate
        // signed.
        if (snapshot.ConfigurationAuthentication.Length != 64 ||
            !integrityService.Verify(
                AuthenticationDomain,
                SnapshotBytes(snapshot with { ConfigurationAuthentication = string.Empty }),
                snapshot.ConfigurationAuthentication))
        {
            throw new InvalidDataException("The Agent service snapshot authentication is invalid.");
        }

        // An absent snapshot must keep every field at its default, or it is rejected.
        if (!snapshot.Existed)
        {
            if (snapshot.WasRunning ||
                snapshot.CanStop ||
                snapshot.ServiceType != 0 ||
                snapshot.StartType != 0 ||
                snapshot.AccountName.Length != 0 ||
                snapshot.BinaryPath.Length != 0 ||
                snapshot.ExecutablePath.Length != 0)
            {
                throw new InvalidDataException("An absent Agent service snapshot contains configuration state.");
            }

            return;
        }

        // An existing snapshot must meet the same contract as a source configuration, using its
        // stored canonical path, and may not be running without being stoppable.
        var validContract = snapshot.ServiceType == ServiceWin32OwnProcess &&
            snapshot.StartType is ServiceAutoStart or ServiceDemandStart or ServiceDisabled &&
            string.Equals(snapshot.AccountName, LocalSystemAccount, StringComparison.OrdinalIgnoreCase) &&
            (PathEquals(snapshot.ExecutablePath, incomingExecutablePath) ||
                PathEquals(snapshot.ExecutablePath, legacyExecutablePath) ||
                PathEquals(snapshot.ExecutablePath, legacyX86ExecutablePath)) &&
            (!snapshot.WasRunning || snapshot.CanStop);
        if (!validContract)
        {
            throw new InvalidDataException("The Agent service snapshot is outside the reviewed contract.");
        }
    }

    private static byte[] SnapshotBytes(ElrolixAgentServiceSnapshot snapshot)
    {
        const char fieldSeparator = '\0';
        // Fields are joined in a fixed order with a NUL separator. Booleans render as True or
        // False and numbers in decimal, so service type 16 and start type 2 appear as "16" and
        // "2". Changing the order, the separator or the set of fields invalidates earlier
        // snapshots.
        var canonical = string.Join(
            fieldSeparator,
            ServiceName,
            snapshot.Existed,
            snapshot.WasRunning,
            snapshot.CanStop,
            snapshot.ServiceType,
            snapshot.StartType,
            snapshot.AccountName,
            snapshot.BinaryPath,
            snapshot.ExecutablePath);
        return Encoding.UTF8.GetBytes(canonical);
    }

    /// <summary>
    /// Same test as ValidateArguments, but returns a result instead of throwing.
    /// </summary>
    private static bool ArgumentsMatch(IReadOnlyList<string> arguments) =>
        arguments.Count == 4 &&
        string.Equals(arguments[1], "agent", StringComparison.Ordinal) &&
        string.Equals(arguments[2], "-c", StringComparison.Ordinal) &&
        string.Equals(arguments[3], "false", StringComparison.Ordinal);

    private static string CanonicalExpectedPath(string path)
    {
        // Relative overrides are rejected.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException("An Agent service product path is not fully qualified.");
        }

        // GetFullPath resolves dot segments and the trailing separator is trimmed. For example,
        // C:\A\..\B\x.exe\ becomes C:\B\x.exe. The file need not exist here, unlike
        // CanonicalExistingPath.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static string CanonicalExistingPath(string path) =>
        InstallerPathGuard.ValidateLocalOrdinaryFile(Environment.ExpandEnvironmentVariables(path));

    private static bool PathEquals(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CommandLineToArgvW returns one block holding the pointer array and its strings, which must
    /// be released with LocalFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int argumentCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr memory);

    private static IReadOnlyList<string> SplitCommandLine(string commandLine)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Shell32 is part of the Windows host: off Windows its stand-in splits by the same rules.
            string[] split = StandInCommandLine.Split(commandLine);
            // Uses the same limit of at most eight arguments as the Windows branch.
            return split.Length <= 8 ? split : throw new InvalidDataException("The Agent service command line could not be parsed safely.");
        }

        var argv = CommandLineToArgvW(commandLine, out var argumentCount);
        // Rejects a failed parse, an empty result or more than eight arguments, freeing the block
        // before throwing.
        if (argv == IntPtr.Zero || argumentCount <= 0 || argumentCount > 8)
        {
            LocalFree(argv);
            throw new InvalidDataException("The Agent service command line could not be parsed safely.");
        }

        try
        {
            var arguments = new string[argumentCount];
            // The block starts with an array of pointers to UTF-16 strings; each pointer is read
            // at offset index times the pointer size.
            for (var index = 0; index < argumentCount; index++)
            {
                var item = Marshal.ReadIntPtr(argv, index * IntPtr.Size);
                // Each string is copied into managed memory before the block is freed.
                arguments[index] = Marshal.PtrToStringUni(item) ?? string.Empty;
            }

            return arguments;
        }
        finally
        {
            // Frees the block even if reading a pointer throws.
            LocalFree(argv);
        }
    }
}
