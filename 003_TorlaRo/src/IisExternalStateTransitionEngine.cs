/*
 * Captures, removes, rewrites and restores a fixed set of owned environment variables on IIS
 * application pools. Capture reads each pool's owned entries from applicationHost.config, encrypts
 * their values, and stores them in an IisPoolSnapshot with the pool's static settings and a keyed
 * authentication of both. Every later operation goes through Apply or ApplyExact. These first
 * check each snapshot against live IIS, then replace the owned entries with nothing, the computed
 * target set, or the decrypted source set. They commit once and can recycle pools that were
 * running. Snapshots marked DeferredManualDrain are skipped by every mutation and reported as
 * needing a drain and repair.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.Administration;

namespace TorlaRo;

internal sealed class IisExternalStateTransitionEngine : IExternalStateTransitionEngine
{
    /// <summary>
    /// Domain strings passed to the integrity service so that the pool identity hash and the
    /// configuration authentication are computed under different labels.
    /// </summary>
    private const string PoolIdentityDomain = "elrolix-apm-iis-pool:v1\0";
    private const string PoolConfigurationDomain = "elrolix-apm-iis-pool-configuration:v1\0";
    /// <summary>
    /// Profiler CLSID written into both the Framework and the CoreCLR profiler variables of the
    /// target set.
    /// </summary>
    private const string ProfilerClsid = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
    /// <summary>
    /// Encrypts each captured value in Capture and decrypts it in Unprotect, with a purpose string
    /// built by ValuePurpose.
    /// </summary>
    private readonly IInstallerSecretProtector secretProtector;
    /// <summary>
    /// Computes the pool identity hash and the configuration authentication, and verifies the
    /// latter in ApplyExact.
    /// </summary>
    private readonly InstallerIntegrityService integrityService;
    /// <summary>
    /// Supplies the profiler and startup hook paths written into the target set.
    /// </summary>
    private readonly InstallerTargetLayout targetLayout;
    /// <summary>
    /// Read only by Capture, to decide whether the installed IIS version is supported.
    /// </summary>
    private readonly IInstallerRegistryStore registryStore;

    public IisExternalStateTransitionEngine(
        IInstallerSecretProtector secretProtector,
        InstallerIntegrityService integrityService,
        InstallerTargetLayout? targetLayout = null,
        IInstallerRegistryStore? registryStore = null)
    {
        this.secretProtector = secretProtector;
        this.integrityService = integrityService;
        // Optional dependencies fall back to the current machine's layout and the Windows
        // registry, so callers may pass only the two required services.
        this.targetLayout = targetLayout ?? InstallerTargetLayout.ForCurrentMachine();
        this.registryStore = registryStore ?? new WindowsInstallerRegistryStore();
    }

    public ExternalTransitionResult Capture()
    {
        // A missing applicationHost.config is treated as IIS not being installed, before the
        // version check or ServerManager is touched.
        string applicationHostConfig = Path.Combine(StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "config", "applicationHost.config");
        if (!File.Exists(applicationHostConfig))
        {
            return NotApplicable();
        }

        IisVersionDisposition disposition = IisVersionPolicy.ReadCurrentMachine(registryStore);
        if (disposition == IisVersionDisposition.Unsupported)
        {
            return NotApplicable("IisVersionUnsupported");
        }
        // An unverified IIS version stops capture with a repair request and no snapshots, whereas
        // Unsupported is reported as not applicable.
        if (disposition == IisVersionDisposition.Unverified)
        {
            return new ExternalTransitionResult(
                InstallerOverallState.NeedsAttention,
                "IisVersionUnverified",
                true,
                "RepairIisAndRetry",
                0,
                Array.Empty<IisPoolSnapshot>());
        }

        try
        {
            using ServerManager serverManager = new();
            // The raw applicationPools section is read next to the ApplicationPool objects because
            // each pool's environmentVariables collection is taken from its matching raw add
            // element.
            ConfigurationElementCollection pools = GetApplicationPoolElements(serverManager);
            List<IisPoolSnapshot> snapshots = [];
            foreach (ApplicationPool pool in serverManager.ApplicationPools)
            {
                ConfigurationElement? element = FindElement(pools, "add", "name", pool.Name);
                // A pool object without a matching add element is skipped rather than failing the
                // whole capture.
                if (element is null)
                {
                    continue;
                }
                string identityHash = HashPoolIdentity(pool.Name);
                ConfigurationElementCollection environment = element.GetCollection("environmentVariables");
                List<PlaintextOwnedEnvironmentValue> values = CapturePlaintextOwnedValues(environment);
                // Pools without any owned entries are not captured, so later operations never
                // touch them.
                if (values.Count == 0)
                {
                    continue;
                }
                // Duplicate owned names, compared ignoring case, make the pool Ambiguous and
                // deferred; BuildTargetValues depends on this, because its Single() call would
                // throw on a duplicate name.
                bool hasDuplicateOwnedValues = values
                    .GroupBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
                    .Any(group => group.Count() > 1);
                IisRuntimeFamily classifiedRuntime = IisOwnedEnvironment.Classify(
                    pool.ManagedRuntimeVersion,
                    values.Select(value => new OwnedEnvironmentValue(value.Name, true, null, value.OriginalIndex)));
                // Only a pool whose runtime classifies to one known family and has no duplicates
                // can take the staged target values.
                bool runtimeCompatibleWithStagedAssets = !hasDuplicateOwnedValues
                    && classifiedRuntime != IisRuntimeFamily.Unknown
                    && classifiedRuntime != IisRuntimeFamily.Ambiguous;
                bool isRunning = pool.State is ObjectState.Started or ObjectState.Starting;
                bool overlappingRotationDisabled = pool.Recycling.DisallowOverlappingRotation;
                // Each value is encrypted under a purpose bound to the pool's identity hash, the
                // upper-cased name and its collection index, so Unprotect must rebuild the same
                // three parts to read it.
                OwnedEnvironmentValue[] protectedValues = values.Select(
                    value => new OwnedEnvironmentValue(
                        value.Name,
                        true,
                        secretProtector.Protect(value.Value, ValuePurpose(identityHash, value.Name, value.OriginalIndex)),
                        value.OriginalIndex))
                    .ToArray();
                IisPoolSnapshot snapshot = new()
                {
                    PoolName = pool.Name,
                    IdentityHash = identityHash,
                    WasRunning = isRunning,
                    DisallowOverlappingRotation = overlappingRotationDisabled,
                    Is32Bit = pool.Enable32BitAppOnWin64,
                    RapidFailProtection = pool.Failure.RapidFailProtection,
                    StartMode = pool.StartMode.ToString(),
                    ShutdownTimeLimitSeconds = checked((long)pool.ProcessModel.ShutdownTimeLimit.TotalSeconds),
                    DeferredManualDrain = !runtimeCompatibleWithStagedAssets || !HasValidApiKey(values) || (isRunning && overlappingRotationDisabled),
                    RuntimeFamily = hasDuplicateOwnedValues ? IisRuntimeFamily.Ambiguous : classifiedRuntime,
                    OwnedEnvironment = protectedValues
                };
                // The authentication is computed after the snapshot exists because
                // ConfigurationBytes reads its identity hash and static settings; ApplyExact later
                // verifies it against the live values.
                snapshots.Add(snapshot with { ConfigurationAuthentication = AuthenticateConfiguration(snapshot, values) });
            }

            if (snapshots.Count == 0)
            {
                return NotApplicable();
            }

            // One deferred pool turns the whole capture into NeedsAttention with DrainAndRepair,
            // while the reported count still includes every captured pool.
            int deferredCount = snapshots.Count(snapshot => snapshot.DeferredManualDrain);
            return new ExternalTransitionResult(
                deferredCount == 0 ? InstallerOverallState.Unknown : InstallerOverallState.NeedsAttention,
                deferredCount == 0 ? "Captured" : "IisTargetsDeferred",
                deferredCount != 0,
                deferredCount == 0 ? InstallerRecoveryAction.CompleteTransition : InstallerRecoveryAction.DrainAndRepair,
                snapshots.Count,
                snapshots);
        }
        catch
        {
            // Any failure while reading IIS discards the partial list and reports a repair request
            // with no snapshots.
            return new ExternalTransitionResult(
                InstallerOverallState.NeedsAttention,
                "IisDiscoveryFailed",
                true,
                "RepairIisAndRetry",
                0,
                Array.Empty<IisPoolSnapshot>());
        }
    }

    public ExternalTransitionResult Suspend(IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        return Apply(snapshots, MutationMode.Remove, "Suspended");
    }

    /// <summary>
    /// Suspend and Deregister perform the same removal and differ only in the reason reported on
    /// success.
    /// </summary>
    public ExternalTransitionResult Deregister(IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        return Apply(snapshots, MutationMode.Remove, "Deregistered");
    }

    /// <summary>
    /// With restartChangedPools false, changes are committed but no pool is recycled.
    /// </summary>
    public ExternalTransitionResult DeregisterWithoutRestart(IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        // Running pools are not recycled here, so they are deferred to a
        // coordinated drain.
        return Apply(DeferRunningPoolsForNoRestart(snapshots), MutationMode.Remove, "DeregisteredWithoutRecycle",
            restartChangedPools: false);
    }

    public ExternalTransitionResult Resume(IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        // Writes the target set from BuildTargetValues, replacing the pool's owned entries once
        // the live state passes validation.
        return Apply(snapshots, MutationMode.Target, "Resumed");
    }

    public ExternalTransitionResult Rollback(IReadOnlyList<IisPoolSnapshot> snapshots, SelectorSnapshot? selectorSnapshot)
    {
        // Writes the captured source values back for non-deferred pools; unlike Apply, this does
        // not catch, so an exception from ApplyExact reaches the caller.
        ApplyExact(snapshots, MutationMode.Source, includeDeferred: false);
        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            "RolledBack",
            false, "None", snapshots.Count(snapshot => !snapshot.DeferredManualDrain));
    }

    public ExternalTransitionResult RollbackWithoutRestart(
        IReadOnlyList<IisPoolSnapshot> snapshots,
        SelectorSnapshot? selectorSnapshot)
    {
        IReadOnlyList<IisPoolSnapshot> noRestartSnapshots = DeferRunningPoolsForNoRestart(snapshots);
        ApplyExact(noRestartSnapshots, MutationMode.Source, includeDeferred: false, restartChangedPools: false);
        // Running pools deferred here were skipped, so they may still hold the values a resume
        // wrote, and are reported for a manual drain.
        int skipped = noRestartSnapshots.Count(snapshot => snapshot.DeferredManualDrain) - snapshots.Count(snapshot => snapshot.DeferredManualDrain);
        return new ExternalTransitionResult(
            skipped == 0 ? InstallerOverallState.Configured : InstallerOverallState.NeedsAttention,
            skipped == 0 ? "RolledBackWithoutRecycle" : "IisTargetsDeferred",
            skipped != 0, skipped == 0 ? "None" : InstallerRecoveryAction.DrainAndRepair, noRestartSnapshots.Count(snapshot => !snapshot.DeferredManualDrain));
    }

    internal static IReadOnlyList<IisPoolSnapshot> DeferRunningPoolsForNoRestart(
        IReadOnlyList<IisPoolSnapshot> snapshots)
    {
        // Returns a new array; snapshots that are already deferred or were not running pass
        // through unchanged.
        return snapshots
            .Select(snapshot => snapshot.WasRunning && !snapshot.DeferredManualDrain
                ? snapshot with { DeferredManualDrain = true }
                : snapshot)
            .ToArray();
    }

    /// <summary>
    /// The argument is not read; both selector operations report NotApplicable with zero targets.
    /// </summary>
    public ExternalTransitionResult SwitchSelector(SelectorSnapshot? snapshot)
    {
        return new ExternalTransitionResult(InstallerOverallState.NotApplicable, "SelectorNotPresent", false, "None", 0);
    }

    public ExternalTransitionResult RemoveSelector(SelectorSnapshot? snapshot)
    {
        return new ExternalTransitionResult(InstallerOverallState.NotApplicable, "SelectorNotPresent", false, "None", 0);
    }

    /// <summary>
    /// Chooses the desired owned set in ApplyExact: Remove is empty, Target comes from
    /// BuildTargetValues, and Source is the decrypted capture.
    /// </summary>
    private enum MutationMode
    {
        Remove,
        Target,
        Source
    }

    private ExternalTransitionResult Apply(
        IReadOnlyList<IisPoolSnapshot> snapshots,
        MutationMode mode,
        string successReason,
        bool restartChangedPools = true)
    {
        // An empty list never opens IIS and is reported as not applicable.
        if (snapshots.Count == 0)
        {
            return NotApplicable();
        }

        try
        {
            ApplyExact(snapshots, mode, includeDeferred: false, restartChangedPools);
            // ApplyExact skipped the deferred pools, so they are subtracted from the count and
            // force NeedsAttention.
            int deferred = snapshots.Count(snapshot => snapshot.DeferredManualDrain);
            return new ExternalTransitionResult(
                deferred == 0 ? InstallerOverallState.Configured : InstallerOverallState.NeedsAttention,
                deferred == 0 ? successReason : "IisTargetsDeferred",
                deferred != 0,
                deferred == 0 ? InstallerRecoveryAction.None : InstallerRecoveryAction.DrainAndRepair,
                snapshots.Count - deferred);
        }
        catch
        {
            try
            {
                // Compensation writes the source values back to the same non-deferred pools.
                // ApplyExact accepts a live state of source, target or empty, so pools already
                // changed by the failed pass can still be restored.
                ApplyExact(snapshots, MutationMode.Source, includeDeferred: false, restartChangedPools);
                return new ExternalTransitionResult(
                    InstallerOverallState.NeedsAttention,
                    "IisFailedRestored",
                    true,
                    "RepairIisAndRetry", 0);
            }
            catch
            {
                // If compensation also fails, the earlier state cannot be shown to be back, so an
                // exception is thrown instead of a result returned.
                throw new InvalidOperationException("IIS mutation failed and exact compensation could not be proven.");
            }
        }
    }

    private void ApplyExact(
        IReadOnlyList<IisPoolSnapshot> snapshots,
        MutationMode mode,
        bool includeDeferred,
        bool restartChangedPools = true)
    {
        // With no pool to change, IIS is not opened at all, so a machine without IIS still rolls back.
        if (!snapshots.Any(snapshot => includeDeferred || !snapshot.DeferredManualDrain))
        {
            return;
        }
        using ServerManager serverManager = new();
        ConfigurationElementCollection pools = GetApplicationPoolElements(serverManager);
        List<IisPoolSnapshot> changedPools = [];
        foreach (IisPoolSnapshot snapshot in snapshots)
        {
            if (snapshot.DeferredManualDrain && !includeDeferred)
            {
                continue;
            }
            // Each snapshot is checked in this order before any write: identity hash, pool
            // existence, static settings, raw element. A failure throws before CommitChanges, so
            // nothing from this call is committed.
            ValidateSnapshotIdentity(snapshot);
            ApplicationPool pool = serverManager.ApplicationPools.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, snapshot.PoolName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("A captured IIS application pool no longer exists.");
            ValidateStaticConfiguration(snapshot, pool);
            ConfigurationElement element = FindElement(pools, "add", "name", snapshot.PoolName)
                ?? throw new InvalidDataException("A captured IIS application pool no longer exists.");
            ConfigurationElementCollection environment = element.GetCollection("environmentVariables");
            List<PlaintextOwnedEnvironmentValue> currentValues = CapturePlaintextOwnedValues(environment);
            IReadOnlyList<PlaintextOwnedEnvironmentValue> sourceValues = Unprotect(snapshot);
            IReadOnlyList<PlaintextOwnedEnvironmentValue> targetValues = BuildTargetValues(snapshot, sourceValues);
            // Source and target are built in every mode because both are needed to judge whether
            // the live state is acceptable.
            IReadOnlyList<PlaintextOwnedEnvironmentValue> desiredValues = mode switch
            {
                MutationMode.Remove => [],
                MutationMode.Target => targetValues,
                MutationMode.Source => sourceValues,
                _ => throw new ArgumentOutOfRangeException(nameof(mode))
            };
            // A pool already in the desired state is skipped, so repeating an operation writes and
            // recycles nothing.
            if (PlaintextValuesEqual(currentValues, desiredValues))
            {
                continue;
            }
            // Only three live states are accepted: the captured source, the computed target, or no
            // owned entries as left by Remove. Anything else means the entries were edited after
            // capture.
            bool acceptedState = PlaintextValuesEqual(currentValues, sourceValues)
                || PlaintextValuesEqual(currentValues, targetValues)
                || currentValues.Count == 0;
            if (!acceptedState)
            {
                throw new InvalidDataException("Elrolix-owned IIS state changed after capture.");
            }
            // When the live values still equal the source, the authentication from Capture is
            // recomputed over them and the snapshot's static fields. This rejects snapshot fields
            // that no longer match what Capture authenticated.
            if (PlaintextValuesEqual(currentValues, sourceValues) && !integrityService.Verify(
                PoolConfigurationDomain,
                ConfigurationBytes(snapshot, currentValues),
                snapshot.ConfigurationAuthentication))
            {
                throw new InvalidDataException("IIS application-pool configuration changed after capture.");
            }
            // All owned entries are removed first and the desired ones reinserted, so entry order
            // follows OriginalIndex rather than the order found.
            RemoveOwnedValues(environment);
            RestoreOwnedValues(environment, desiredValues);
            changedPools.Add(snapshot);
        }

        if (changedPools.Count == 0)
        {
            return;
        }
        // One commit covers every changed pool, and it runs only after all of them passed
        // validation.
        serverManager.CommitChanges();
        if (!restartChangedPools)
        {
            return;
        }
        // Only pools that were running at capture are recycled. A recycle that does not report
        // Starting or Started throws after the commit, leaving the new configuration in place.
        foreach (IisPoolSnapshot snapshot in changedPools.Where(snapshot => snapshot.WasRunning))
        {
            ApplicationPool pool = serverManager.ApplicationPools.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, snapshot.PoolName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("A captured IIS application pool disappeared before recycle.");
            ObjectState result = pool.Recycle();
            if (result is not ObjectState.Starting and not ObjectState.Started)
            {
                throw new InvalidOperationException("An IIS application pool did not enter a running recycle state.");
            }
        }
    }

    private IReadOnlyList<PlaintextOwnedEnvironmentValue> BuildTargetValues(
        IisPoolSnapshot snapshot,
        IReadOnlyList<PlaintextOwnedEnvironmentValue> source)
    {
        // A LegacyClr2 pool gets an empty target set, so Resume leaves it with no owned entries.
        if (snapshot.RuntimeFamily == IisRuntimeFamily.LegacyClr2)
        {
            return Array.Empty<PlaintextOwnedEnvironmentValue>();
        }
        // Single() throws on a duplicate name. Capture marks such pools deferred, and ApplyExact
        // skips deferred snapshots before calling this.
        Dictionary<string, string> retained = source
            .GroupBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Single().Value, StringComparer.OrdinalIgnoreCase);
        // These three entries lead every non-legacy target set; each entry's list position becomes
        // its OriginalIndex.
        List<KeyValuePair<string, string>> values =
        [
            new("COMPLUS_ProfAPI_ProfilerCompatibilitySetting", "EnableV2Profiler"),
            new("PROTON_USE_MULTICAST", "0"),
            new("PROTON_NETWORK_MODE", "Udp")
        ];
        // An existing API key is retained only when it is valid.
        if (retained.TryGetValue("PROTON_API_KEY", out string? retainedApiKey)
            && InstallerApiKeyValidation.IsValid(retainedApiKey))
        {
            values.Add(new("PROTON_API_KEY", retainedApiKey));
        }
        // An existing overrides file entry is kept only when IsCanonicalBlacklistPath accepts its
        // path.
        if (retained.TryGetValue("PROTON_USER_OVERRIDES_FILE", out string? blacklist)
            && IsCanonicalBlacklistPath(blacklist))
        {
            values.Add(new("PROTON_USER_OVERRIDES_FILE", blacklist));
        }
        // The single-path variable follows the pool's bitness, while the _32 and _64 variables
        // always name both builds.
        string profilerPath = snapshot.Is32Bit ? targetLayout.ProfilerX86Path : targetLayout.ProfilerX64Path;
        // Framework4 gets the COR_ variables; any other family that reaches this point gets the
        // CORECLR_ variables plus a startup hook entry.
        if (snapshot.RuntimeFamily == IisRuntimeFamily.Framework4)
        {
            values.Add(new("COR_ENABLE_PROFILING", "1"));
            values.Add(new("COR_PROFILER", ProfilerClsid));
            values.Add(new("COR_PROFILER_PATH", profilerPath));
            values.Add(new("COR_PROFILER_PATH_32", targetLayout.ProfilerX86Path));
            values.Add(new("COR_PROFILER_PATH_64", targetLayout.ProfilerX64Path));
        }
        else
        {
            retained.TryGetValue("DOTNET_STARTUP_HOOKS", out string? existingStartupHooks);
            // The existing startup hooks value, or null when there is none, is combined with the
            // staged hook path by StartupHookEnvironment.Add.
            string startupHooks = StartupHookEnvironment.Add(existingStartupHooks, targetLayout.StartupHookPath);
            values.Add(new("DOTNET_STARTUP_HOOKS", startupHooks));
            values.Add(new("CORECLR_ENABLE_PROFILING", "1"));
            values.Add(new("CORECLR_PROFILER", ProfilerClsid));
            values.Add(new("CORECLR_PROFILER_PATH", profilerPath));
            values.Add(new("CORECLR_PROFILER_PATH_32", targetLayout.ProfilerX86Path));
            values.Add(new("CORECLR_PROFILER_PATH_64", targetLayout.ProfilerX64Path));
        }
        // Indexes are list positions 0, 1, 2 and so on, so RestoreOwnedValues places target
        // entries ahead of the pool's other variables.
        return values
            .Select((value, index) => new PlaintextOwnedEnvironmentValue(value.Key, value.Value, index))
            .ToArray();
    }

    private IReadOnlyList<PlaintextOwnedEnvironmentValue> Unprotect(IisPoolSnapshot snapshot)
    {
        return snapshot.OwnedEnvironment.Select(value =>
        {
            // An entry without a protected value cannot be restored exactly, so the whole
            // operation stops instead of writing a partial set.
            if (!value.Existed || value.ProtectedValue is null)
            {
                throw new InvalidDataException("A captured IIS environment value is incomplete.");
            }
            return new PlaintextOwnedEnvironmentValue(
                value.Name,
                secretProtector.Unprotect(value.ProtectedValue, ValuePurpose(snapshot.IdentityHash, value.Name, value.OriginalIndex)),
                value.OriginalIndex);
        }).ToArray();
    }

    private string HashPoolIdentity(string name)
    {
        // Authenticates the name's UTF-8 bytes under the identity domain; the result is the
        // identity hash stored in the snapshot and used in every purpose string.
        return integrityService.Authenticate(PoolIdentityDomain, Encoding.UTF8.GetBytes(name));
    }

    private void ValidateSnapshotIdentity(IisPoolSnapshot snapshot)
    {
        // Recomputing the hash from PoolName rejects a snapshot whose name was changed without a
        // matching hash, before IIS is modified.
        if (!string.Equals(snapshot.IdentityHash, HashPoolIdentity(snapshot.PoolName), StringComparison.Ordinal))
        {
            throw new InvalidDataException("An IIS application-pool identity changed after capture.");
        }
    }

    private static void ValidateStaticConfiguration(IisPoolSnapshot snapshot, ApplicationPool pool)
    {
        // Compares the live pool with the captured static settings, using the same conversions as
        // Capture; any difference throws.
        if (snapshot.DisallowOverlappingRotation != pool.Recycling.DisallowOverlappingRotation
            || snapshot.Is32Bit != pool.Enable32BitAppOnWin64
            || snapshot.RapidFailProtection != pool.Failure.RapidFailProtection
            || !string.Equals(snapshot.StartMode, pool.StartMode.ToString(), StringComparison.Ordinal)
            || snapshot.ShutdownTimeLimitSeconds != checked((long)pool.ProcessModel.ShutdownTimeLimit.TotalSeconds))
        {
            throw new InvalidDataException("IIS application-pool configuration changed after capture.");
        }
    }

    private string AuthenticateConfiguration(
        IisPoolSnapshot snapshot,
        IReadOnlyList<PlaintextOwnedEnvironmentValue> ownedValues)
    {
        return integrityService.Authenticate(
            PoolConfigurationDomain,
            ConfigurationBytes(snapshot, ownedValues));
    }

    /// <summary>
    /// Serializes the identity hash, the static settings and the owned entries in a fixed order.
    /// Names are upper-cased, so a change in name case alone leaves the result unchanged, while
    /// values are used exactly.
    /// </summary>
    private static byte[] ConfigurationBytes(
        IisPoolSnapshot snapshot,
        IReadOnlyList<PlaintextOwnedEnvironmentValue> ownedValues)
    {
        StringBuilder text = new();
        Append(text, snapshot.IdentityHash);
        Append(text, snapshot.DisallowOverlappingRotation.ToString());
        Append(text, snapshot.Is32Bit.ToString());
        Append(text, snapshot.RapidFailProtection.ToString());
        Append(text, snapshot.StartMode);
        Append(text, snapshot.ShutdownTimeLimitSeconds.ToString(CultureInfo.InvariantCulture));
        foreach (PlaintextOwnedEnvironmentValue value in ownedValues)
        {
            Append(text, value.Name.ToUpperInvariant());
            Append(text, value.Value);
            Append(text, value.OriginalIndex.ToString(CultureInfo.InvariantCulture));
        }
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    private static void Append(StringBuilder builder, string value)
    {
        // Each field is written as length:value; so fields cannot run into each other. For
        // example, "ab","c" gives 2:ab;1:c; while "a","bc" gives 1:a;2:bc;.
        builder.Append(value.Length).Append(':').Append(value).Append(';');
    }

    private static List<PlaintextOwnedEnvironmentValue> CapturePlaintextOwnedValues(ConfigurationElementCollection environment)
    {
        List<PlaintextOwnedEnvironmentValue> values = [];
        for (int index = 0; index < environment.Count; index++)
        {
            // The recorded index is the entry's position in the whole collection, counting
            // non-owned entries too; RestoreOwnedValues later uses it to put the entry back in the
            // same place.
            ConfigurationElement item = environment[index];
            string? name = item.GetAttributeValue("name")?.ToString();
            if (name is not null && IisOwnedEnvironment.Names.Contains(name))
            {
                // A missing value attribute is captured as an empty string.
                values.Add(new PlaintextOwnedEnvironmentValue(name, item.GetAttributeValue("value")?.ToString() ?? string.Empty, index));
            }
        }
        return values;
    }

    private static void RemoveOwnedValues(ConfigurationElementCollection environment)
    {
        // Iterates backwards so that RemoveAt does not shift entries still waiting to be checked.
        for (int index = environment.Count - 1; index >= 0; index--)
        {
            string? name = environment[index].GetAttributeValue("name")?.ToString();
            if (name is not null && IisOwnedEnvironment.Names.Contains(name))
            {
                environment.RemoveAt(index);
            }
        }
    }

    private static bool PlaintextValuesEqual(
        IReadOnlyList<PlaintextOwnedEnvironmentValue> current,
        IReadOnlyList<PlaintextOwnedEnvironmentValue> expected)
    {
        // Comparison is order-sensitive: names ignore case, values must match byte for byte, and
        // indexes must be equal.
        if (current.Count != expected.Count)
        {
            return false;
        }
        for (int index = 0; index < current.Count; index++)
        {
            if (!string.Equals(current[index].Name, expected[index].Name, StringComparison.OrdinalIgnoreCase)
                || !FixedTimeStringEquals(current[index].Value, expected[index].Value)
                || current[index].OriginalIndex != expected[index].OriginalIndex)
            {
                return false;
            }
        }
        return true;
    }

    private static bool FixedTimeStringEquals(string left, string right)
    {
        // FixedTimeEquals returns false at once when the UTF-8 lengths differ, so only values of
        // equal length are compared in constant time.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
    }

    private static void RestoreOwnedValues(
        ConfigurationElementCollection environment,
        IEnumerable<PlaintextOwnedEnvironmentValue> values)
    {
        // Sorting by OriginalIndex and clamping to the current count rebuilds the captured
        // positions. For example, [A, K at 1, B, L at 3] becomes [A, B] after removal. K then goes
        // to index 1, giving [A, K, B], and L goes to min(3, 3), giving [A, K, B, L].
        foreach (PlaintextOwnedEnvironmentValue value in values.OrderBy(value => value.OriginalIndex))
        {
            ConfigurationElement item = environment.CreateElement("add");
            item.SetAttributeValue("name", value.Name);
            item.SetAttributeValue("value", value.Value);
            environment.AddAt(Math.Min(value.OriginalIndex, environment.Count), item);
        }
    }

    private static bool HasValidApiKey(IReadOnlyList<PlaintextOwnedEnvironmentValue> values)
    {
        string[] apiKeys = values
            .Where(value => string.Equals(value.Name, "PROTON_API_KEY", StringComparison.OrdinalIgnoreCase))
            .Select(value => value.Value)
            .ToArray();
        // Zero API key entries, or more than one, count as invalid, which makes Capture defer the
        // pool.
        return apiKeys.Length == 1 && InstallerApiKeyValidation.IsValid(apiKeys[0]);
    }

    private static bool IsCanonicalBlacklistPath(string path)
    {
        try
        {
            string commonData = StandInWindowsHost.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string directory = InstallerPathGuard.ValidateRoot(Path.Combine(commonData, "Elrolix", "Blacklist"), mustExist: true);
            string fullPath = Path.GetFullPath(path);
            string fileName = Path.GetFileName(fullPath);
            // Accepts only a direct child of the validated directory whose name is v1-, then 64
            // lowercase hex characters, then .txt, which is 3 + 64 + 4 = 71 characters.
            return string.Equals(Path.GetDirectoryName(fullPath), directory, StringComparison.OrdinalIgnoreCase)
                   && fileName.Length == 71
                   && fileName.StartsWith("v1-", StringComparison.Ordinal)
                   && fileName.EndsWith(".txt", StringComparison.Ordinal)
                   && fileName.AsSpan(3, 64).IndexOfAnyExcept("0123456789abcdef") < 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Path and file-system errors make the path count as non-canonical, so building the
            // target set does not fail.
            return false;
        }
    }

    /// <summary>
    /// Decrypted value together with the index it had, or is to take, in the pool's environment
    /// collection.
    /// </summary>
    private sealed record PlaintextOwnedEnvironmentValue(string Name, string Value, int OriginalIndex);

    private static string ValuePurpose(string identityHash, string name, int originalIndex)
    {
        // Example: identity hash h, name Cor_Profiler and index 4 give iis:h:COR_PROFILER:4;
        // Capture and Unprotect must build this string identically.
        return $"iis:{identityHash}:{name.ToUpperInvariant()}:{originalIndex}";
    }

    private static ConfigurationElementCollection GetApplicationPoolElements(ServerManager serverManager)
    {
        // Returns the raw add elements of applicationPools, from which each pool's
        // environmentVariables collection is read.
        ConfigurationElement section = serverManager.GetApplicationHostConfiguration()
            .GetSection("system.applicationHost/applicationPools");
        return section.GetCollection();
    }

    private static ConfigurationElement? FindElement(
        ConfigurationElementCollection collection,
        string elementName,
        string key,
        string value)
    {
        // Returns the first element whose tag and key attribute both match, ignoring case, or null
        // when none does.
        return collection.Cast<ConfigurationElement>().FirstOrDefault(element =>
            string.Equals(element.ElementTagName, elementName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(element.GetAttributeValue(key)?.ToString(), value, StringComparison.OrdinalIgnoreCase));
    }

    private static ExternalTransitionResult NotApplicable(string reason = "IisNotInstalledOrUnconfigured")
    {
        // Used when IIS is absent or unsupported, or there is nothing to change; it reports no
        // action and no snapshots.
        return new ExternalTransitionResult(
            InstallerOverallState.NotApplicable,
            reason,
            false,
            "None",
            0,
            Array.Empty<IisPoolSnapshot>());
    }
}
