/*
 * Reads the service targets authorized in the Agent settings JSON and captures, for each one, its
 * live service configuration and the owned entries of its registry Environment multi-string. It
 * can later rewrite those entries to remove them, to write profiler variables, or to put the
 * captured values back. Capture returns one snapshot per authorized service: owned values are
 * protected by secretProtector, and the configuration is bound by integrityService. Services that
 * are unsafe, ambiguous or unreadable become deferred snapshots, which later passes skip. The
 * mutating entry points all run ApplyExact, which rechecks each live service against its snapshot,
 * writes, and re-reads to verify, so they expect snapshots that Capture produced.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TorlaRo;

/// <summary>
/// Holds no per-call state beyond its injected collaborators; everything a later transition needs
/// travels in the WindowsServiceSnapshot list that Capture returns.
/// </summary>
internal sealed class WindowsServiceTransitionEngine : IWindowsServiceTransitionEngine
{
    /// <summary>
    /// Domain prefix passed to integrityService when hashing a service name, so an identity value
    /// cannot be confused with a configuration value computed under ServiceConfigurationDomain.
    /// </summary>
    private const string ServiceIdentityDomain = "elrolix-apm-windows-service:v1\0";
    /// <summary>
    /// Domain prefix for the authentication over ConfigurationBytes, and over the bare name for
    /// snapshots built by CaptureDeferred.
    /// </summary>
    private const string ServiceConfigurationDomain =
        "elrolix-apm-windows-service-configuration:v1\0";
    /// <summary>
    /// Prefixed to the API key before SHA-256 in CanonicalBlacklistPath.
    /// </summary>
    private const string BlacklistDigestDomain = "elrolix-apm-blacklist:v1\0";
    /// <summary>
    /// Written as the profiler class id in every non-legacy target environment, under the COR_ or
    /// CORECLR_ prefix.
    /// </summary>
    private const string ProfilerClsid = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
    /// <summary>
    /// Windows service type bit for a service in its own process; ServiceTypeMask keeps the
    /// own-process and shared-process bits, so only a type whose masked value is exactly 0x10
    /// passes.
    /// </summary>
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceTypeMask = 0x00000030;
    /// <summary>
    /// Bound passed to each Stop and Start call made during a transition.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Protects captured environment values in snapshots and unprotects them in ApplyExact, always
    /// with the purpose from ValuePurpose.
    /// </summary>
    private readonly IInstallerSecretProtector secretProtector;
    /// <summary>
    /// Supplies identity hashes and configuration authentications, and verifies the latter before a
    /// service still at its captured values is rewritten.
    /// </summary>
    private readonly InstallerIntegrityService integrityService;
    /// <summary>
    /// Supplies the profiler DLL paths and the startup hook path written by BuildTargetEnvironment.
    /// </summary>
    private readonly InstallerTargetLayout targetLayout;
    /// <summary>
    /// Resolves framework references from a runtimeconfig file in ClassifyRuntime.
    /// </summary>
    private readonly RuntimeResolverClient resolverClient;
    /// <summary>
    /// JSON document read by Capture to find the authorized services.
    /// </summary>
    private readonly string settingsPath;

    public WindowsServiceTransitionEngine(
        IInstallerSecretProtector secretProtector,
        InstallerIntegrityService integrityService,
        InstallerTargetLayout? targetLayout = null,
        RuntimeResolverClient? resolverClient = null,
        string? settingsPath = null)
    {
        this.secretProtector = secretProtector;
        this.integrityService = integrityService;
        // Each null argument falls back to a machine default, so tests can pass their own layout,
        // resolver and settings file.
        this.targetLayout = targetLayout ?? InstallerTargetLayout.ForCurrentMachine();
        this.resolverClient = resolverClient ?? new RuntimeResolverClient();
        this.settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Elrolix",
            "AgentSettings",
            "agent-configuration.json");
    }

    /// <summary>
    /// Returns NotApplicable with no snapshots when nothing is authorized; otherwise one snapshot
    /// per authorized service, in the sorted order of ReadAuthorizedServices.
    /// </summary>
    public ExternalTransitionResult Capture()
    {
        // Errors in reading the settings, such as a bad API key or a duplicate name, are not
        // caught here and abort the whole capture.
        IReadOnlyList<AuthorizedService> authorized = ReadAuthorizedServices(settingsPath);
        if (authorized.Count == 0)
        {
            return NotApplicable(Array.Empty<WindowsServiceSnapshot>());
        }

        List<WindowsServiceSnapshot> services = new(authorized.Count);
        foreach (AuthorizedService target in authorized)
        {
            try
            {
                // Only the exception kinds in the filter below turn a target into a deferred
                // snapshot; any other exception ends the capture.
                services.Add(Capture(target));
            }
            catch (Exception exception) when (
                exception is Win32Exception
                    or UnauthorizedAccessException
                    or IOException
                    or InvalidDataException
                    or BadImageFormatException
                    or NotSupportedException)
            {
                // A deferred snapshot still carries an identity hash and an authentication over
                // the name, so the list stays complete and later passes skip it.
                services.Add(CaptureDeferred(target.Name));
            }
        }
        // With no deferred snapshots the state is left Unknown and the next step is
        // CompleteTransition; a single deferred service switches the result to NeedsAttention.
        int deferred = services.Count(static snapshot => snapshot.Deferred);
        return new ExternalTransitionResult(
            deferred == 0 ? InstallerOverallState.Unknown : InstallerOverallState.NeedsAttention,
            deferred == 0 ? "WindowsServicesCaptured" : "WindowsServiceTargetsDeferred",
            deferred != 0,
            deferred == 0 ? "CompleteTransition" : "ReviewServiceAndRepair",
            services.Count,
            WindowsServices: services);
    }

    /// <summary>
    /// Suspend and both Deregister variants use Remove mode, so desired values are empty and no
    /// service is restarted afterwards.
    /// </summary>
    public ExternalTransitionResult Suspend(IReadOnlyList<WindowsServiceSnapshot> snapshots) =>
        Apply(
            snapshots,
            MutationMode.Remove,
            successReason: "WindowsServicesSuspended");

    public ExternalTransitionResult Deregister(IReadOnlyList<WindowsServiceSnapshot> snapshots) =>
        Apply(
            snapshots,
            MutationMode.Remove,
            successReason: "WindowsServicesDeregistered");

    public ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<WindowsServiceSnapshot> snapshots) =>
        Apply(
            snapshots,
            MutationMode.Remove,
            successReason: "WindowsServicesDeregisteredWithoutRestart",
            restartChangedServices: false);

    /// <summary>
    /// Target mode writes the profiler environment built from each snapshot's captured values and
    /// restarts services that were running at capture.
    /// </summary>
    public ExternalTransitionResult Resume(IReadOnlyList<WindowsServiceSnapshot> snapshots) =>
        Apply(
            snapshots,
            MutationMode.Target,
            successReason: "WindowsServicesResumed");

    /// <summary>
    /// Unlike Apply, the rollbacks have no recovery pass of their own: an exception from ApplyExact
    /// propagates, leaving services processed before it already restored.
    /// </summary>
    public ExternalTransitionResult Rollback(IReadOnlyList<WindowsServiceSnapshot> snapshots)
    {
        // Deferred snapshots are skipped here, and the count below reports only non-deferred ones.
        ApplyExact(snapshots, MutationMode.Source, false);
        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            "WindowsServicesRolledBack",
            false,
            "None",
            snapshots.Count(static snapshot => !snapshot.Deferred));
    }

    public ExternalTransitionResult RollbackWithoutRestart(IReadOnlyList<WindowsServiceSnapshot> snapshots)
    {
        ApplyExact(snapshots, MutationMode.Source, false, restartChangedServices: false);
        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            "WindowsServicesRolledBackWithoutRestart",
            false,
            "None",
            snapshots.Count(static snapshot => !snapshot.Deferred));
    }

    /// <summary>
    /// Returns the enabled Windows-service entries from the settings file, sorted by name ignoring
    /// case. A missing file or a missing or non-array ApiKeyConfiguration gives an empty list;
    /// entries lacking a true Enabled flag or string Identifier and ApiKey are skipped silently.
    /// </summary>
    internal static IReadOnlyList<AuthorizedService> ReadAuthorizedServices(string settingsFile)
    {
        if (!File.Exists(settingsFile))
        {
            return Array.Empty<AuthorizedService>();
        }
        string validatedPath = InstallerPathGuard.ValidateLocalOrdinaryFile(settingsFile);
        // Accepts sizes from 2 bytes up to 4 MiB inclusive; the smallest valid JSON object, {}, is
        // 2 bytes.
        if (new FileInfo(validatedPath).Length is < 2 or > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("The Agent settings document has an invalid size.");
        }
        using FileStream stream = new(
            validatedPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            4096,
            FileOptions.SequentialScan);
        using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64,
        });
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("ApiKeyConfiguration", out JsonElement configurations) ||
            configurations.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AuthorizedService>();
        }

        List<AuthorizedService> services = new();
        foreach (JsonElement configuration in configurations.EnumerateArray())
        {
            if (IsWindowsService(configuration) &&
                configuration.TryGetProperty("Enabled", out JsonElement enabled) &&
                enabled.ValueKind == JsonValueKind.True &&
                configuration.TryGetProperty("Identifier", out JsonElement identifier) &&
                identifier.ValueKind == JsonValueKind.String &&
                configuration.TryGetProperty("ApiKey", out JsonElement apiKey) &&
                apiKey.ValueKind == JsonValueKind.String)
            {
                // An entry that does qualify but has a bad name or key throws rather than being
                // skipped, so one malformed entry fails the whole read.
                string name = identifier.GetString() ?? string.Empty;
                string key = apiKey.GetString() ?? string.Empty;
                ValidateServiceName(name);
                if (!InstallerApiKeyValidation.IsValid(key))
                {
                    throw new InvalidDataException("An authorized Windows-service configuration has an invalid API key.");
                }
                services.Add(new AuthorizedService(name, key));
            }
        }
        // Names are compared ignoring case, so "Svc" and "SVC" count as the same service and make
        // the document invalid.
        var duplicate = services.GroupBy(
            static service => service.Name,
            StringComparer.OrdinalIgnoreCase).FirstOrDefault(
            static group => group.Count() > 1);
        if (duplicate != null)
        {
            throw new InvalidDataException("The Agent settings authorize a Windows service more than once.");
        }
        return services.OrderBy(
            static service => service.Name,
            StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Builds a snapshot for one authorized service from its live configuration, running state and
    /// owned environment, and decides whether it must be deferred. Native and file errors propagate
    /// to the caller in Capture, which turns the listed kinds into CaptureDeferred snapshots.
    /// </summary>
    private WindowsServiceSnapshot Capture(AuthorizedService target)
    {
        // Compared ignoring case, so any casing of the Agent's own service name is refused.
        if (string.Equals(target.Name, "ElrolixAgent", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The Agent service cannot be selected as a profiling target.");
        }
        WindowsServiceConfiguration configuration = WindowsServiceNativeApi.QueryConfiguration(target.Name);
        WindowsServiceState state = WindowsServiceNativeApi.QueryState(target.Name);
        string identityHash = HashIdentity(target.Name);
        IReadOnlyList<PlaintextEnvironmentValue> environment = ReadOwnedEnvironment(target.Name);
        // Two owned entries whose names differ only in case make the runtime Ambiguous and defer
        // the service; BuildTargetEnvironment builds a case-insensitive dictionary from these
        // names.
        bool duplicateEnvironment = environment
            .GroupBy(static value => value.Name, StringComparer.OrdinalIgnoreCase)
            .Any(static group => group.Count() > 1);
        TargetCommand command = ResolveTargetCommand(configuration.BinaryPath);
        IisRuntimeFamily runtime = duplicateEnvironment
            ? IisRuntimeFamily.Ambiguous
            : ClassifyRuntime(command, environment);
        // Exactly one API-key entry must exist and match the authorized key byte for byte; none or
        // two such entries leave apiKeyMatches false.
        string[] existingKeys = environment
            .Where(static value => string.Equals(value.Name, "PROTON_API_KEY", StringComparison.OrdinalIgnoreCase))
            .Select(static value => value.Value)
            .ToArray();
        // FixedTimeEquals returns false at once for different lengths, so only equal-length keys
        // are compared in full.
        bool apiKeyMatches = existingKeys.Length == 1 &&
            CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(existingKeys[0]),
                Encoding.UTF8.GetBytes(target.ApiKey));
        // Running services that cannot stop are unsafe because a transition has to stop them
        // before rewriting their environment.
        bool unsafeConfiguration =
            (configuration.ServiceType & ServiceTypeMask) != ServiceWin32OwnProcess ||
            configuration.LaunchProtected ||
            IsProtectedOperatingSystemPath(command.ExecutablePath) ||
            state.IsRunning && !state.CanStop;
        // Reasons are checked in this order and the first that holds wins. For example, a service
        // with both a duplicate entry and a shared-process type reports DuplicateOwnedEnvironment.
        // LegacyClr2 skips the key check because its target environment is empty. A service with
        // no owned entries at all is deferred as ServiceNotInstrumented.
        string deferredReason =
            duplicateEnvironment
            ? "DuplicateOwnedEnvironment"
            : unsafeConfiguration
            ? "UnsafeServiceConfiguration"
            : runtime is IisRuntimeFamily.Unknown or IisRuntimeFamily.Ambiguous
            ? "AmbiguousServiceRuntime"
            : runtime != IisRuntimeFamily.LegacyClr2 && !apiKeyMatches
            ? "ServiceApiKeyAssociationMismatch"
            : environment.Count == 0
            ? "ServiceNotInstrumented"
            : string.Empty;
        // Each value's protection purpose binds it to this service's identity hash, its
        // upper-cased name and its position in the registry list; Unprotect rebuilds the same
        // purpose.
        OwnedEnvironmentValue[] owned = environment.Select(value => new OwnedEnvironmentValue(
            Name: value.Name,
            Existed: true,
            ProtectedValue: secretProtector.Protect(
                value.Value,
                ValuePurpose(identityHash, value.Name, value.OriginalIndex)),
            OriginalIndex: value.OriginalIndex)).ToArray();
        WindowsServiceSnapshot snapshot = new()
        {
            ServiceName = target.Name,
            IdentityHash = identityHash,
            WasRunning = state.IsRunning,
            CanStop = state.CanStop,
            ServiceType = configuration.ServiceType,
            StartType = configuration.StartType,
            AccountName = configuration.AccountName,
            BinaryPath = configuration.BinaryPath,
            TargetPath = command.TargetPath,
            RuntimeConfigPath = command.RuntimeConfigPath,
            DotnetRoot = command.DotnetRoot,
            Architecture = command.Architecture,
            RuntimeFamily = runtime,
            Deferred = deferredReason.Length != 0,
            DeferredReason = deferredReason,
            OwnedEnvironment = owned,
        };
        // The authentication is added in a second step because ConfigurationBytes reads the
        // snapshot's own fields, which must be set first; it covers the plaintext environment, not
        // the protected copies.
        return snapshot with
        {
            ConfigurationAuthentication =
                AuthenticateConfiguration(snapshot, environment),
        };
    }

    /// <summary>
    /// Only the name is known when inspection fails, so the configuration authentication here
    /// covers just the UTF-8 name bytes.
    /// </summary>
    private WindowsServiceSnapshot CaptureDeferred(string serviceName) =>
        new()
        {
            ServiceName = serviceName,
            IdentityHash = HashIdentity(serviceName),
            RuntimeFamily = IisRuntimeFamily.Ambiguous,
            Deferred = true,
            DeferredReason = "ServiceInspectionFailed",
            ConfigurationAuthentication = integrityService.Authenticate(
                ServiceConfigurationDomain,
                Encoding.UTF8.GetBytes(serviceName)),
        };

    /// <summary>
    /// Runs ApplyExact over the non-deferred snapshots and, if it throws, tries to put every one
    /// back to its captured values before rethrowing.
    /// </summary>
    private ExternalTransitionResult Apply(
        IReadOnlyList<WindowsServiceSnapshot> snapshots,
        MutationMode mode,
        string successReason,
        bool restartChangedServices = true)
    {
        if (snapshots.Count == 0)
        {
            return NotApplicable(snapshots);
        }
        try
        {
            // includeDeferred is false, so deferred snapshots are never read or written.
            ApplyExact(snapshots, mode, false, restartChangedServices);
        }
        catch
        {
            try
            {
                // The recovery pass uses Source mode with the same restart flag, so a pass without
                // restarts also recovers without restarting.
                ApplyExact(snapshots, MutationMode.Source, false, restartChangedServices);
            }
            catch (Exception rollbackException)
            {
                // The original failure is dropped in favour of this wrapper only when recovery
                // itself fails, and the recovery exception becomes its inner exception.
                throw new InvalidOperationException(
                    "A Windows-service transition failed and exact rollback could not be proven.",
                    rollbackException);
            }
            // After a recovery that succeeded, the original exception is rethrown unchanged.
            throw;
        }

        // Success reports Configured only when nothing was deferred. The count covers only services
        // actually processed.
        int deferred = snapshots.Count(static snapshot => snapshot.Deferred);
        return new ExternalTransitionResult(
            deferred == 0 ? InstallerOverallState.Configured : InstallerOverallState.NeedsAttention,
            deferred == 0 ? successReason : "WindowsServiceTargetsDeferred",
            deferred != 0,
            deferred == 0 ? "None" : "ReviewServiceAndRepair",
            snapshots.Count - deferred);
    }

    /// <summary>
    /// Brings each selected service's owned entries to the values for the given mode, then re-reads
    /// every service it wrote. Services are handled one after another, so an exception leaves
    /// earlier services already changed; Apply relies on Source mode to undo that.
    /// </summary>
    private void ApplyExact(
        IReadOnlyList<WindowsServiceSnapshot> snapshots,
        MutationMode mode,
        bool includeDeferred,
        bool restartChangedServices = true)
    {
        List<WindowsServiceSnapshot> changed = new();
        foreach (WindowsServiceSnapshot snapshot in snapshots)
        {
            // The only caller values of includeDeferred are false, so deferred snapshots are
            // skipped.
            if (snapshot.Deferred && !includeDeferred)
            {
                continue;
            }
            // Each service's live type, start type, account, binary, target, architecture and
            // runtime must still match the snapshot before anything is read for writing.
            ValidateLiveConfiguration(snapshot);
            // sourceValues are the captured entries with their captured indexes; targetValues are
            // rebuilt from them each pass, so they depend on the current targetLayout.
            IReadOnlyList<PlaintextEnvironmentValue> sourceValues = Unprotect(snapshot);
            IReadOnlyList<PlaintextEnvironmentValue> targetValues =
                BuildTargetEnvironment(snapshot, sourceValues);
            IReadOnlyList<PlaintextEnvironmentValue> current = ReadOwnedEnvironment(snapshot.ServiceName);
            IReadOnlyList<PlaintextEnvironmentValue> desired = mode switch
            {
                MutationMode.Remove => Array.Empty<PlaintextEnvironmentValue>(),
                MutationMode.Target => targetValues,
                MutationMode.Source => sourceValues,
                _ => throw new ArgumentOutOfRangeException(nameof(mode)),
            };
            // A service already at the desired values is not rewritten, but its running intent is
            // still restored unless restarts are suppressed. A retry after a partial failure can
            // then restart services that an earlier pass left stopped.
            if (ValuesEqual(current, desired))
            {
                RestoreRunningIntent(snapshot, mode, restartChangedServices);
                continue;
            }
            // Apart from the desired values, only three states are accepted for the current
            // entries: the captured values, the target values, or none at all. Anything else means
            // another writer changed them.
            if (!ValuesEqual(current, sourceValues) &&
                !ValuesEqual(current, targetValues) &&
                current.Count != 0)
            {
                throw new InvalidDataException("Elrolix-owned Windows-service state changed after capture.");
            }

            WindowsServiceState state = WindowsServiceNativeApi.QueryState(snapshot.ServiceName);
            // Running state and authentication are checked only when the current entries are still
            // the captured ones; a service left at target or empty values by an earlier pass skips
            // both checks.
            if (ValuesEqual(current, sourceValues) &&
                (state.IsRunning != snapshot.WasRunning ||
                    snapshot.WasRunning && !state.CanStop))
            {
                throw new InvalidDataException("A Windows-service running state changed after capture.");
            }
            // Comparing against ConfigurationBytes of the current entries catches changes in the
            // snapshot's recorded fields as well as in the values, since indexes and values are
            // part of the bytes.
            if (ValuesEqual(current, sourceValues) &&
                !integrityService.Verify(
                    ServiceConfigurationDomain,
                    ConfigurationBytes(snapshot, current),
                    snapshot.ConfigurationAuthentication))
            {
                throw new InvalidDataException("A Windows-service configuration changed after capture.");
            }
            // With restarts suppressed, a running service is rewritten in place and keeps its old
            // environment until it next starts.
            if (state.IsRunning && restartChangedServices)
            {
                WindowsServiceNativeApi.Stop(snapshot.ServiceName, ServiceTimeout);
            }
            // Only owned entries are replaced; other entries in the multi-string stay where they
            // were.
            WriteOwnedEnvironment(snapshot.ServiceName, desired);
            changed.Add(snapshot);
            // In Remove mode this starts nothing, so a service stopped above stays stopped.
            RestoreRunningIntent(snapshot, mode, restartChangedServices);
        }

        // Verification runs only after every service has been written, and it rebuilds the
        // expected values from the snapshot instead of reusing the list computed in the first
        // loop.
        foreach (WindowsServiceSnapshot snapshot in changed)
        {
            IReadOnlyList<PlaintextEnvironmentValue> actual =
                ReadOwnedEnvironment(snapshot.ServiceName);
            IReadOnlyList<PlaintextEnvironmentValue> expected = mode switch
            {
                MutationMode.Remove => Array.Empty<PlaintextEnvironmentValue>(),
                MutationMode.Target => BuildTargetEnvironment(snapshot, Unprotect(snapshot)),
                MutationMode.Source => Unprotect(snapshot),
                _ => throw new ArgumentOutOfRangeException(nameof(mode)),
            };
            // ValuesEqual compares names and values in order and ignores indexes, so a readback in
            // a different order fails verification.
            if (!ValuesEqual(actual, expected))
            {
                throw new IOException("A Windows-service environment update could not be verified.");
            }
        }
    }

    /// <summary>
    /// Throws InvalidDataException when any recorded property of the service differs from the live
    /// one. The runtime is reclassified with the current owned entries, so entries added since
    /// capture that make it Ambiguous stop the transition.
    /// </summary>
    private void ValidateLiveConfiguration(WindowsServiceSnapshot snapshot)
    {
        ValidateServiceName(snapshot.ServiceName);
        // The identity hash is recomputed from the name, so a snapshot whose name was edited no
        // longer matches.
        if (!string.Equals(snapshot.IdentityHash, HashIdentity(snapshot.ServiceName), StringComparison.Ordinal))
        {
            throw new InvalidDataException("A Windows-service identity changed after capture.");
        }
        WindowsServiceConfiguration configuration = WindowsServiceNativeApi.QueryConfiguration(snapshot.ServiceName);
        TargetCommand command = ResolveTargetCommand(configuration.BinaryPath);
        // The binary path is compared exactly and the account and target path ignoring case; a
        // service that has become launch-protected is refused even though the snapshot does not
        // record that flag.
        if (configuration.ServiceType != snapshot.ServiceType ||
            configuration.StartType != snapshot.StartType ||
            configuration.LaunchProtected ||
            !string.Equals(configuration.AccountName, snapshot.AccountName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(configuration.BinaryPath, snapshot.BinaryPath, StringComparison.Ordinal) ||
            !string.Equals(command.TargetPath, snapshot.TargetPath, StringComparison.OrdinalIgnoreCase) ||
            command.Architecture != snapshot.Architecture ||
            ClassifyRuntime(command, ReadOwnedEnvironment(snapshot.ServiceName)) != snapshot.RuntimeFamily)
        {
            throw new InvalidDataException("A Windows-service target changed after capture.");
        }
    }

    /// <summary>
    /// Starts the service only when restarts are allowed, the mode writes values back (Target or
    /// Source) and the service was running at capture; Remove never starts anything.
    /// </summary>
    private static void RestoreRunningIntent(
        WindowsServiceSnapshot snapshot,
        MutationMode mode,
        bool restartChangedServices = true)
    {
        if (restartChangedServices &&
            mode is MutationMode.Target or MutationMode.Source &&
            snapshot.WasRunning)
        {
            WindowsServiceNativeApi.Start(snapshot.ServiceName, ServiceTimeout);
        }
    }

    /// <summary>
    /// Splits the service command line, validates the executable, and picks the managed target,
    /// which is the executable itself or, for dotnet.exe, the single DLL argument.
    /// </summary>
    private TargetCommand ResolveTargetCommand(string commandLine)
    {
        IReadOnlyList<string> arguments = SplitCommandLine(commandLine);
        if (arguments.Count == 0)
        {
            throw new InvalidDataException("A service command line is empty.");
        }
        // Environment variables are expanded only in the executable, for example %ProgramFiles% in
        // an unquoted path.
        string executable = InstallerPathGuard.ValidateLocalOrdinaryFile(
            Environment.ExpandEnvironmentVariables(arguments[0]));
        // The architecture and CLR header come from the executable, not from the DLL, so for
        // dotnet.exe hosting they describe the host.
        TargetBinaryInspection direct = TargetBinaryInspector.Inspect(executable);
        string target;
        if (string.Equals(Path.GetFileName(executable), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Exactly two arguments are accepted: dotnet.exe and one DLL. For example dotnet.exe
            // app.dll passes, but dotnet.exe --roll-forward Major app.dll or dotnet.exe app.dll
            // extra is rejected.
            if (arguments.Count != 2 ||
                arguments[1].StartsWith("-", StringComparison.Ordinal) ||
                !arguments[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("A dotnet-hosted service command line is ambiguous.");
            }
            target = arguments[1];
            if (!Path.IsPathFullyQualified(target))
            {
                // A relative DLL path is resolved against the folder of dotnet.exe, not against
                // any working directory.
                target = Path.Combine(Path.GetDirectoryName(executable)!, target);
            }
            target = InstallerPathGuard.ValidateLocalOrdinaryFile(target);
        }
        else
        {
            target = executable;
        }
        // ChangeExtension replaces only the last extension: C:\svc\app.dll and C:\svc\app.exe both
        // map to C:\svc\app.runtimeconfig.json.
        string runtimeConfig = Path.ChangeExtension(target, ".runtimeconfig.json");
        runtimeConfig = File.Exists(runtimeConfig)
            ? InstallerPathGuard.ValidateLocalOrdinaryFile(runtimeConfig)
            : string.Empty;
        // Computed for every target, even one without a runtimeconfig file, and recorded in the
        // snapshot.
        string dotnetRoot = GetDotnetRoot(direct.Architecture, target);
        return new TargetCommand(
            executable,
            target,
            runtimeConfig.Length == 0 ? null : runtimeConfig,
            dotnetRoot,
            direct.Architecture,
            direct.HasClrHeader);
    }

    /// <summary>
    /// Returns Ambiguous for any runtime override variable, resolver failure, unsupported or
    /// unresolved framework, or mixed variable families; Unknown when the target has neither a
    /// runtimeconfig file nor a CLR header.
    /// </summary>
    private IisRuntimeFamily ClassifyRuntime(
        TargetCommand command,
        IReadOnlyList<PlaintextEnvironmentValue> environment)
    {
        if (HasRejectedRuntimeOverride(environment))
        {
            return IisRuntimeFamily.Ambiguous;
        }
        IisRuntimeFamily runtime;
        if (command.RuntimeConfigPath != null)
        {
            RuntimeResolution result;
            try
            {
                // Any exception from the resolver counts as Ambiguous rather than failing the
                // capture.
                result = resolverClient.Resolve(
                    command.Architecture,
                    command.RuntimeConfigPath,
                    command.DotnetRoot);
            }
            catch
            {
                return IisRuntimeFamily.Ambiguous;
            }
            ResolvedFramework? framework = result.Frameworks.SingleOrDefault(item =>
                string.Equals(item.Name, "Microsoft.NETCore.App", StringComparison.Ordinal));
            // A target with no Microsoft.NETCore.App reference counts as CoreClr only if it is
            // self-contained, which here means a coreclr.dll of the same architecture sits next to
            // it.
            if (result.Status != RuntimeResolutionStatus.Resolved ||
                result.Frameworks.Any(static item => item.Unresolved) ||
                framework != null && !IsSupportedRuntime(framework.ResolvedVersion) ||
                framework == null && !HasMatchingSelfContainedRuntime(command))
            {
                return IisRuntimeFamily.Ambiguous;
            }
            runtime = IisRuntimeFamily.CoreClr;
        }
        else if (command.HasClrHeader)
        {
            // A CLR header without a runtimeconfig file means .NET Framework; the .config file
            // then decides between CLR 2 and 4.
            runtime = IsLegacyClr2(command.TargetPath)
                ? IisRuntimeFamily.LegacyClr2
                : IisRuntimeFamily.Framework4;
        }
        else
        {
            return IisRuntimeFamily.Unknown;
        }

        // Names are deduplicated ignoring case before checking families. COR_ names mark the
        // legacy profiler family; CORECLR_ and DOTNET_ mark the core one.
        HashSet<string> names = new(environment.Select(static value => value.Name), StringComparer.OrdinalIgnoreCase);
        bool hasLegacy = names.Any(static name => name.StartsWith("COR_", StringComparison.OrdinalIgnoreCase));
        bool hasCore = names.Any(static name =>
            name.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase));
        // Both families together is Ambiguous for any runtime, and Framework4 with core names
        // alone is Ambiguous too. For example, COR_ names on a CoreClr target leave it CoreClr,
        // and CORECLR_ names on a LegacyClr2 target leave it LegacyClr2.
        return hasLegacy && hasCore || runtime == IisRuntimeFamily.Framework4 && hasCore
            ? IisRuntimeFamily.Ambiguous
            : runtime;
    }

    /// <summary>
    /// Builds the owned entries to write for Target mode from the captured values; the returned
    /// indexes are 0, 1, 2 and so on in list order.
    /// </summary>
    private IReadOnlyList<PlaintextEnvironmentValue> BuildTargetEnvironment(
        WindowsServiceSnapshot snapshot,
        IReadOnlyList<PlaintextEnvironmentValue> source)
    {
        // The target for CLR 2 services is no entries at all, so Resume removes their owned values
        // just like Remove.
        if (snapshot.RuntimeFamily == IisRuntimeFamily.LegacyClr2)
        {
            return Array.Empty<PlaintextEnvironmentValue>();
        }
        // ToDictionary throws on names that differ only in case; Capture defers snapshots with
        // such duplicates, and ApplyExact skips deferred ones.
        Dictionary<string, string> sourceValues = source.ToDictionary(
            static value => value.Name,
            static value => value.Value,
            StringComparer.OrdinalIgnoreCase);
        // The API key comes from the captured environment rather than from the settings file, and
        // it must still pass validation.
        if (!sourceValues.TryGetValue("PROTON_API_KEY", out string? apiKey) ||
            !InstallerApiKeyValidation.IsValid(apiKey))
        {
            throw new InvalidDataException("The service API key is unavailable during transition.");
        }

        List<KeyValuePair<string, string>> values = new()
        {
            new("COMPLUS_ProfAPI_ProfilerCompatibilitySetting", "EnableV2Profiler"),
            new("PROTON_API_KEY", apiKey),
            new("PROTON_USE_MULTICAST", "0"),
            new("PROTON_NETWORK_MODE", "Udp"),
        };
        // The overrides file is written only if the service already had one, and its path is
        // replaced by the canonical one for the key.
        if (sourceValues.ContainsKey("PROTON_USER_OVERRIDES_FILE"))
        {
            values.Add(new("PROTON_USER_OVERRIDES_FILE", CanonicalBlacklistPath(apiKey)));
        }
        // Any architecture other than X64 gets the x86 profiler; both specific paths are written
        // as well.
        string profilerPath = snapshot.Architecture == TargetArchitecture.X64
            ? targetLayout.ProfilerX64Path
            : targetLayout.ProfilerX86Path;
        // Framework4 uses the COR_ variables and CoreClr the CORECLR_ ones; LegacyClr2 has already
        // returned.
        string prefix = snapshot.RuntimeFamily == IisRuntimeFamily.Framework4
            ? "COR"
            : "CORECLR";
        if (snapshot.RuntimeFamily == IisRuntimeFamily.CoreClr)
        {
            // A missing startup hooks entry leaves existingHooks null; StartupHookEnvironment.Add
            // merges the hook path into whatever was there.
            sourceValues.TryGetValue("DOTNET_STARTUP_HOOKS", out string? existingHooks);
            values.Add(new("DOTNET_STARTUP_HOOKS", StartupHookEnvironment.Add(
                existingHooks,
                targetLayout.StartupHookPath)));
        }
        values.AddRange(new[]
        {
            new KeyValuePair<string, string>(prefix + "_ENABLE_PROFILING", "1"),
            new KeyValuePair<string, string>(prefix + "_PROFILER", ProfilerClsid),
            new KeyValuePair<string, string>(prefix + "_PROFILER_PATH", profilerPath),
            new KeyValuePair<string, string>(prefix + "_PROFILER_PATH_32", targetLayout.ProfilerX86Path),
            new KeyValuePair<string, string>(prefix + "_PROFILER_PATH_64", targetLayout.ProfilerX64Path),
        });
        return values.Select((value, index) => new PlaintextEnvironmentValue(value.Key, value.Value, index)).ToArray();
    }

    /// <summary>
    /// Rebuilds the plaintext captured entries, keeping each one's captured name and index, which
    /// must match the purpose used at capture.
    /// </summary>
    private IReadOnlyList<PlaintextEnvironmentValue> Unprotect(WindowsServiceSnapshot snapshot) =>
        snapshot.OwnedEnvironment.Select(value =>
        {
            // Every captured entry is recorded with Existed true and a protected value; anything
            // else means the snapshot was altered or built elsewhere.
            if (!value.Existed || value.ProtectedValue == null)
            {
                throw new InvalidDataException("A Windows-service environment snapshot is incomplete.");
            }
            return new PlaintextEnvironmentValue(
                value.Name,
                secretProtector.Unprotect(
                    value.ProtectedValue,
                    ValuePurpose(snapshot.IdentityHash, value.Name, value.OriginalIndex)),
                value.OriginalIndex);
        }).ToArray();

    /// <summary>
    /// Returns the owned entries of the service's Environment value in their registry order. Each
    /// OriginalIndex is the entry's position in the full multi-string, non-owned entries included.
    /// A missing value gives an empty list.
    /// </summary>
    private static IReadOnlyList<PlaintextEnvironmentValue> ReadOwnedEnvironment(string serviceName)
    {
        // The registry is part of the Windows host: off Windows its stand-in holds the value.
        using RegistryKey? key = OperatingSystem.IsWindows() ? OpenServiceRegistryKey(serviceName, false) : null;
        RegistryValueKind kind = RegistryValueKind.Unknown;
        // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so comparisons and rewrites see
        // the raw registry strings.
        object? raw = key is null ? StandInRegistryStore.ReadServiceEnvironment(serviceName, out kind) : key.GetValue(
            "Environment",
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw == null)
        {
            return Array.Empty<PlaintextEnvironmentValue>();
        }
        // Only a multi-string of at most 1024 entries is accepted; a plain string or binary value
        // is an error, not an empty list.
        if (raw is not string[] entries ||
            (key?.GetValueKind("Environment") ?? kind) != RegistryValueKind.MultiString ||
            entries.Length > 1024)
        {
            throw new InvalidDataException("A Windows-service environment value has an invalid type or size.");
        }
        List<PlaintextEnvironmentValue> values = new();
        for (int index = 0; index < entries.Length; index++)
        {
            string entry = entries[index];
            int separator = entry.IndexOf('=');
            // Entries without '=' or with an empty name, such as "=x", are skipped but still take
            // up an index.
            if (separator <= 0)
            {
                continue;
            }
            string name = entry[..separator];
            // Matching against IisOwnedEnvironment.Names uses that set's own comparer.
            if (IisOwnedEnvironment.Names.Contains(name))
            {
                // Only the first '=' splits, so "A=b=c" gives the value "b=c".
                values.Add(new PlaintextEnvironmentValue(name, entry[(separator + 1)..], index));
            }
        }
        return values;
    }

    /// <summary>
    /// Replaces all owned entries with desired at the place the first owned entry held, keeping
    /// every other entry and its order. An Environment value that ends up with no entries is
    /// deleted.
    /// </summary>
    private static void WriteOwnedEnvironment(
        string serviceName,
        IReadOnlyList<PlaintextEnvironmentValue> desired)
    {
        using RegistryKey? key = OperatingSystem.IsWindows() ? OpenServiceRegistryKey(serviceName, true) : null;
        object? raw = key is null ? StandInRegistryStore.ReadServiceEnvironment(serviceName, out _) : key.GetValue(
            "Environment",
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        // An existing value of the wrong type, or with more than 1024 entries, throws before
        // anything is written.
        List<string> entries = raw is string[] existing && existing.Length <= 1024
            ? existing.ToList()
            : raw == null
                ? new List<string>()
                : throw new InvalidDataException("A Windows-service environment value has an invalid type or size.");
        // Suppose X and Y are owned names: [A=1, X=2, B=3, Y=4] gives firstOwned 1, removal leaves
        // [A=1, B=3], and desired is inserted at 1, between A and B. With no owned entries,
        // desired goes at the end.
        int firstOwned = entries.FindIndex(IsOwnedEntry);
        entries.RemoveAll(IsOwnedEntry);
        int insertIndex = firstOwned < 0 ? entries.Count : Math.Min(firstOwned, entries.Count);
        entries.InsertRange(insertIndex, desired.Select(value => value.Name + "=" + value.Value));
        if (key is null)
        {
            StandInRegistryStore.WriteServiceEnvironment(serviceName, entries);
            return;
        }
        if (entries.Count == 0)
        {
            key.DeleteValue("Environment", false);
        }
        else
        {
            key.SetValue("Environment", entries.ToArray(), RegistryValueKind.MultiString);
        }
        // Flush asks the registry to persist the change before the verification read in
        // ApplyExact.
        key.Flush();
    }

    /// <summary>
    /// Opens the service key in the 64-bit registry view so a 32-bit process reaches the same key
    /// as a 64-bit one; a missing key throws instead of returning null.
    /// </summary>
    private static RegistryKey OpenServiceRegistryKey(string serviceName, bool writable)
    {
        // Checked again here because the name is appended to a registry path, where a backslash
        // would select a different subkey.
        ValidateServiceName(serviceName);
        using RegistryKey root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        return root.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + serviceName,
            writable) ?? throw new InvalidDataException("An authorized service registry key is unavailable.");
    }

    private static bool IsOwnedEntry(string entry)
    {
        int separator = entry.IndexOf('=');
        return separator > 0 && IisOwnedEnvironment.Names.Contains(entry[..separator]);
    }

    /// <summary>
    /// Equal means the same count, and in the same order, names equal ignoring case and values
    /// equal exactly; OriginalIndex is not compared.
    /// </summary>
    private static bool ValuesEqual(
        IReadOnlyList<PlaintextEnvironmentValue> left,
        IReadOnlyList<PlaintextEnvironmentValue> right) =>
        left.Count == right.Count &&
        left.Zip(right).All(static pair =>
            string.Equals(pair.First.Name, pair.Second.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(pair.First.Value, pair.Second.Value, StringComparison.Ordinal));

    /// <summary>
    /// Whatever integrityService.Authenticate returns for the UTF-8 name under the identity domain;
    /// ValidateLiveConfiguration recomputes it to check the snapshot's name.
    /// </summary>
    private string HashIdentity(string name) =>
        integrityService.Authenticate(ServiceIdentityDomain, Encoding.UTF8.GetBytes(name));

    private string AuthenticateConfiguration(
        WindowsServiceSnapshot snapshot,
        IReadOnlyList<PlaintextEnvironmentValue> environment) =>
        integrityService.Authenticate(
            ServiceConfigurationDomain,
            ConfigurationBytes(snapshot, environment));

    /// <summary>
    /// Serialises the recorded service fields and the environment with NUL separators. Enum and
    /// numeric fields are appended through their ToString text, and a null RuntimeConfigPath adds
    /// nothing before its separator.
    /// </summary>
    private static byte[] ConfigurationBytes(
        WindowsServiceSnapshot snapshot,
        IReadOnlyList<PlaintextEnvironmentValue> environment)
    {
        StringBuilder builder = new();
        builder
            .Append(snapshot.ServiceName).Append('\0')
            .Append(snapshot.ServiceType).Append('\0')
            .Append(snapshot.StartType).Append('\0')
            .Append(snapshot.AccountName).Append('\0')
            .Append(snapshot.BinaryPath).Append('\0')
            .Append(snapshot.TargetPath).Append('\0')
            .Append(snapshot.RuntimeConfigPath).Append('\0')
            .Append(snapshot.DotnetRoot).Append('\0')
            .Append(snapshot.Architecture).Append('\0')
            .Append(snapshot.RuntimeFamily).Append('\0');
        // Each entry is written as index:name=value followed by NUL, so a value at index 2 named A
        // with value x adds "2:A=x\0"; moving an entry in the list changes the bytes.
        foreach (PlaintextEnvironmentValue value in environment)
        {
            builder
                .Append(value.OriginalIndex).Append(':')
                .Append(value.Name).Append('=')
                .Append(value.Value).Append('\0');
        }
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// True when ProcessType is the integer 1 or the string WindowsService in any case; 1.5, "1" or
    /// a missing property give false.
    /// </summary>
    private static bool IsWindowsService(JsonElement configuration)
    {
        if (!configuration.TryGetProperty("ProcessType", out JsonElement value))
        {
            return false;
        }
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int numeric) && numeric == 1 ||
            value.ValueKind == JsonValueKind.String && string.Equals(
                value.GetString(),
                "WindowsService",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects empty or whitespace names, names over 256 characters, and any slash, NUL, CR or LF.
    /// </summary>
    private static void ValidateServiceName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) ||
            name.Length > 256 ||
            name.IndexOfAny(new[] { '\\', '/', '\0', '\r', '\n' }) >= 0)
        {
            throw new InvalidDataException("An authorized Windows-service name is invalid.");
        }
    }

    /// <summary>
    /// Any entry that can redirect how the .NET host finds or rolls forward its runtime makes
    /// classification Ambiguous, since the resolver result might not match what the service loads;
    /// the DOTNET_ROLL_FORWARD check is a prefix match.
    /// </summary>
    private static bool HasRejectedRuntimeOverride(
        IReadOnlyList<PlaintextEnvironmentValue> environment) =>
        environment.Any(static value =>
            value.Name.Equals("DOTNET_ROOT", StringComparison.OrdinalIgnoreCase) ||
            value.Name.Equals("DOTNET_ROOT_X64", StringComparison.OrdinalIgnoreCase) ||
            value.Name.Equals("DOTNET_ROOT_X86", StringComparison.OrdinalIgnoreCase) ||
            value.Name.Equals("DOTNET_MULTILEVEL_LOOKUP", StringComparison.OrdinalIgnoreCase) ||
            value.Name.StartsWith("DOTNET_ROLL_FORWARD", StringComparison.OrdinalIgnoreCase) ||
            value.Name.Equals("DOTNET_HOST_PATH", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only major versions 6 through 10 inclusive are supported: 8.0.3 passes, while 5.0.17 and
    /// 11.0.0 do not. Text that Version cannot parse, such as a -preview suffix, fails.
    /// </summary>
    private static bool IsSupportedRuntime(string version)
    {
        if (Version.TryParse(version, out Version? parsed))
        {
            int major = parsed.Major;
            return major >= 6 && major <= 10;
        }
        return false;
    }

    private static bool HasMatchingSelfContainedRuntime(TargetCommand command)
    {
        string coreCLR = Path.Combine(Path.GetDirectoryName(command.TargetPath)!, "coreclr.dll");
        try
        {
            // Any failure to inspect the file, including its absence, counts as no match.
            return TargetBinaryInspector.Inspect(coreCLR).Architecture == command.Architecture;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for version="v2.0" or version='v2.0' in the target's .config file, for example
    /// app.exe.config; a missing, empty, oversized or unreadable file means not CLR 2.
    /// </summary>
    private static bool IsLegacyClr2(string targetPath)
    {
        string configuration = targetPath + ".config";
        if (!File.Exists(configuration))
        {
            return false;
        }
        try
        {
            FileInfo configurationInfo = new(configuration);
            // Files under 2 bytes or over 1 MiB are treated as not CLR 2 without being read.
            if (configurationInfo.Length is < 2 or > 1L * 1024 * 1024)
            {
                return false;
            }
            string text = File.ReadAllText(configuration);
            return text.Contains("version=\"v2.0\"", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("version='v2.0'", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsProtectedOperatingSystemPath(string executable)
    {
        // GetFullPath and trimming give a folder path without a trailing separator, so one
        // separator can be appended below.
        string windows = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.Windows)));
        // The appended separator keeps neighbouring folders out: with C:\Windows,
        // C:\Windows\System32\svc.exe matches but C:\WindowsApps\svc.exe does not.
        return executable.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the Program Files dotnet folder for the target's architecture when it exists, the
    /// 64-bit one only for X64, and otherwise the folder holding the target.
    /// </summary>
    private static string GetDotnetRoot(TargetArchitecture architecture, string targetPath)
    {
        string programFilesDotnet = architecture == TargetArchitecture.X64
            ? Path.Combine(StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")
            : Path.Combine(StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet");
        if (Directory.Exists(programFilesDotnet))
        {
            return InstallerPathGuard.ValidateRoot(programFilesDotnet, false);
        }
        return InstallerPathGuard.ValidateRoot(Path.GetDirectoryName(targetPath)!, false);
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(string commandLine, out int argumentCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Splits by the rules Windows uses for command lines and accepts 1 to 64 arguments.
    /// </summary>
    private static IReadOnlyList<string> SplitCommandLine(string commandLine)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Shell32 is part of the Windows host: off Windows its stand-in splits by the same rules.
            string[] split = StandInCommandLine.Split(commandLine);
            return split.Length is > 0 and <= 64 ? split : throw new InvalidDataException("A service command line could not be parsed safely.");
        }
        nint argv = CommandLineToArgvW(commandLine, out int count);
        // The argument count must be 1 to 64. LocalFree releases the argv block on every path
        // after a successful parse, a rejected count included.
        if (argv == nint.Zero || count <= 0 || count > 64)
        {
            LocalFree(argv);
            throw new InvalidDataException("A service command line could not be parsed safely.");
        }
        try
        {
            // argv points to an array of count string pointers, each nint.Size bytes apart, which
            // is why index * nint.Size locates each one.
            string[] values = new string[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = Marshal.PtrToStringUni(
                    Marshal.ReadIntPtr(argv, index * nint.Size)) ?? string.Empty;
            }
            return values;
        }
        finally
        {
            LocalFree(argv);
        }
    }

    /// <summary>
    /// Gives one file per API key: the SHA-256 of the domain prefix plus the key, as 64 lowercase
    /// hex characters, names v1-&lt;hex&gt;.txt in the Blacklist folder under common application
    /// data.
    /// </summary>
    private static string CanonicalBlacklistPath(string apiKey)
    {
        // The second argument to ValidateRoot is true here, unlike GetDotnetRoot, which passes
        // false.
        string directory = InstallerPathGuard.ValidateRoot(
            Path.Combine(
                StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Elrolix",
                "Blacklist"),
            true);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(BlacklistDigestDomain + apiKey));
        return Path.Combine(directory, "v1-" + Convert.ToHexString(hash).ToLowerInvariant() + ".txt");
    }

    /// <summary>
    /// For identity hash h, name cor_profiler and index 3 this gives service:h:COR_PROFILER:3; name
    /// case does not matter, but the index does.
    /// </summary>
    private static string ValuePurpose(string identityHash, string name, int originalIndex) =>
        $"service:{identityHash}:{name.ToUpperInvariant()}:{originalIndex}";

    /// <summary>
    /// Reports zero processed services, and passes the snapshots through so Capture can return an
    /// empty list.
    /// </summary>
    private static ExternalTransitionResult NotApplicable(IReadOnlyList<WindowsServiceSnapshot> snapshots) =>
        new(
            InstallerOverallState.NotApplicable,
            "WindowsServicesNotConfigured",
            false,
            "None",
            0,
            WindowsServices: snapshots);

    /// <summary>
    /// Name and API key of one qualifying settings entry; both have already been validated.
    /// </summary>
    internal sealed record AuthorizedService(string Name, string ApiKey);

    /// <summary>
    /// OriginalIndex is the entry's position in the registry multi-string when read, or its list
    /// position when built for a target.
    /// </summary>
    private sealed record PlaintextEnvironmentValue(string Name, string Value, int OriginalIndex);

    /// <summary>
    /// Resolved service command: executable, managed target, optional runtimeconfig file, dotnet
    /// root, and the executable's architecture and CLR-header flag.
    /// </summary>
    private sealed record TargetCommand(
        string ExecutablePath,
        string TargetPath,
        string? RuntimeConfigPath,
        string DotnetRoot,
        TargetArchitecture Architecture,
        bool HasClrHeader);

    /// <summary>
    /// Picks the desired owned entries in ApplyExact and whether RestoreRunningIntent may start a
    /// service.
    /// </summary>
    private enum MutationMode
    {
        /// <summary>
        /// Desired entries are none; services are not restarted afterwards.
        /// </summary>
        Remove,
        /// <summary>
        /// Desired entries are those from BuildTargetEnvironment.
        /// </summary>
        Target,
        /// <summary>
        /// Desired entries are the captured ones, used by rollbacks and by Apply's recovery.
        /// </summary>
        Source,
    }
}
