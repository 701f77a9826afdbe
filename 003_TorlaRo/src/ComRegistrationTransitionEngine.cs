/*
 * Models the COM registration of a profiler DLL as a fixed set of registry values in both the
 * 64-bit and 32-bit registry views, and carries that set through an install transition. Capture
 * reads the live state of every expected value. VerifyIncomingOwnership checks that the registry
 * now holds exactly the modelled data. Rollback takes a captured snapshot and undoes only values
 * that still hold the installed data. Validate gates every snapshot passed in, StatesEqual is the
 * shared comparison, and the expected dictionary is built once in the constructor and only read
 * afterwards.
 */
namespace TorlaRo;

internal sealed class ComRegistrationTransitionEngine : IComRegistrationTransitionEngine
{
    private const string ClassId = "{E2338988-38CC-48CD-A6B6-B441C31F34F1}";
    private const string TypeLibraryId = "{E2408988-38CC-48CD-A6B6-B441C31F3427}";
    private const string ApplicationId = "{76BC1F40-3772-45C2-895E-27F6371CAEC9}";

    private readonly IInstallerRegistryStore store;
    /// <summary>
    /// Keyed by view, upper-cased key and exact name, so lookups ignore key case but not name case;
    /// duplicate identities in the input list make ToDictionary throw before the count check runs.
    /// </summary>
    private readonly IReadOnlyDictionary<RegistryValueIdentity, ExpectedValue> expected;

    public ComRegistrationTransitionEngine()
        : this(new WindowsInstallerRegistryStore(), ExpectedRegistration()) { }

    internal ComRegistrationTransitionEngine(
        IInstallerRegistryStore store,
        IReadOnlyList<ComRegistryValueSnapshot> expectedRegistration)
    {
        this.store = store;
        expected = expectedRegistration.ToDictionary(
            RegistryValueIdentity.From,
            snapshot => new ExpectedValue(snapshot));
        // ExpectedRegistration yields 18 values per view for two views, so 36; every modelled
        // value must describe installed data, never absence.
        if (expected.Count != 36 || expected.Values.Any(value => !value.State.Existed))
        {
            throw new InvalidDataException("The incoming COM registration model is incomplete.");
        }
    }

    public ExternalTransitionResult Capture()
    {
        // Sorting by view, key, then name gives the captured array a stable order that does not
        // depend on dictionary enumeration.
        ComRegistryValueSnapshot[] captured = expected.Keys
            .OrderBy(identity => identity.View)
            .ThenBy(identity => identity.Key, StringComparer.Ordinal)
            .ThenBy(identity => identity.Name, StringComparer.Ordinal)
            .Select(identity => store.Read(identity.View, identity.Key, identity.Name))
            .ToArray();
        // Configured means at least one expected value already existed before install;
        // NotApplicable means none did. The count reports how many existed.
        return new ExternalTransitionResult(
            captured.Any(snapshot => snapshot.Existed) ? InstallerOverallState.Configured : InstallerOverallState.NotApplicable,
            "ComRegistrationCaptured",
            false,
            "None",
            captured.Count(snapshot => snapshot.Existed),
            null,
            null,
            null,
            null,
            captured);
    }

    public ExternalTransitionResult VerifyIncomingOwnership(
        IReadOnlyList<ComRegistryValueSnapshot> snapshots)
    {
        // The snapshots are only validated here; the comparison below is between the live registry
        // and the expected model, and one mismatch of kind, data or existence fails the whole
        // call.
        Validate(snapshots);
        foreach (KeyValuePair<RegistryValueIdentity, ExpectedValue> pair in expected)
        {
            ComRegistryValueSnapshot stored = store.Read(
                pair.Key.View,
                pair.Key.Key,
                pair.Key.Name);
            if (!StatesEqual(stored, pair.Value.State))
            {
                throw new InvalidOperationException(
                    "The incoming profiler COM registration could not be verified.");
            }
        }

        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            "ComRegistrationVerified",
            false,
            "None",
            expected.Count,
            null,
            null,
            null,
            null,
            null);
    }

    public ExternalTransitionResult Rollback(IReadOnlyList<ComRegistryValueSnapshot> snapshots)
    {
        // Validate guarantees one snapshot for each expected identity, so the indexer below cannot
        // miss.
        IReadOnlyDictionary<RegistryValueIdentity, ComRegistryValueSnapshot> captured = Validate(snapshots);
        var restored = 0;
        foreach (KeyValuePair<RegistryValueIdentity, ExpectedValue> pair in expected)
        {
            ComRegistryValueSnapshot original = captured[pair.Key];
            ComRegistryValueSnapshot current = store.Read(
                pair.Key.View,
                pair.Key.Key,
                pair.Key.Name);
            // The value already holds its pre-install state, for example it existed before with
            // identical data or was restored earlier, so there is nothing to undo.
            if (StatesEqual(current, original))
            {
                continue;
            }
            // Neither the original nor the installed state means something else changed the value,
            // so it is left alone; values handled earlier in this loop stay restored when this
            // throws.
            if (!StatesEqual(current, pair.Value.State))
            {
                throw new InvalidOperationException(
                    "A profiler COM value changed after the installer snapshot.");
            }
            // A value that existed before gets its old data written back; one that did not exist
            // is deleted.
            if (original.Existed)
            {
                store.Write(original);
            }
            else
            {
                store.Delete(original.View, original.Key, original.Name);
            }
            // Counts only real writes or deletes: if 30 of 36 values already match their
            // originals, the result reports 6.
            restored++;
        }

        return new ExternalTransitionResult(
            InstallerOverallState.Configured,
            "ComRegistrationRolledBack",
            false,
            "None",
            restored,
            null,
            null,
            null,
            null,
            null);
    }

    private IReadOnlyDictionary<RegistryValueIdentity, ComRegistryValueSnapshot> Validate(
        IReadOnlyList<ComRegistryValueSnapshot> snapshots)
    {
        // The count check, the membership test and the TryAdd duplicate test together mean the
        // snapshot covers each expected identity exactly once.
        if (snapshots.Count != expected.Count)
        {
            throw new InvalidDataException("The profiler COM snapshot has an invalid value count.");
        }
        var captured = new Dictionary<RegistryValueIdentity, ComRegistryValueSnapshot>();
        foreach (ComRegistryValueSnapshot snapshot in snapshots)
        {
            // From upper-cases the key, so two snapshots whose keys differ only in case map to the
            // same identity, while names stay case-sensitive.
            RegistryValueIdentity identity = RegistryValueIdentity.From(snapshot);
            if (!expected.ContainsKey(identity) ||
                !IsValidState(snapshot) ||
                !captured.TryAdd(identity, snapshot))
            {
                throw new InvalidDataException("The profiler COM snapshot failed schema validation.");
            }
        }
        return captured;
    }

    private static bool IsValidState(ComRegistryValueSnapshot value)
    {
        // Bounds the size of incoming data; the key must not be blank, but the name may be empty,
        // which addresses the key's default value.
        if (string.IsNullOrWhiteSpace(value.Key) ||
            value.Key.Length > 512 ||
            value.Name.Length > 128 ||
            value.StringValues.Count > 64 ||
            value.StringValues.Any(item => item.Length > 4096) ||
            value.BinaryBase64.Length > 32768)
        {
            return false;
        }

        // An existing value may carry only the field its kind uses, and a missing value must carry
        // no data at all. A multi-string may hold zero to 64 entries. Binary data must decode as
        // base64, and an empty string decodes to zero bytes. A Dword accepts both signed and
        // unsigned 32-bit readings, so -1 and 4294967295 both pass. Unknown kinds are rejected.
        return value.Existed
            ? value.Kind switch
            {
                InstallerRegistryValueKind.String or InstallerRegistryValueKind.ExpandString =>
                    value.StringValues.Count == 1 &&
                    value.BinaryBase64.Length == 0 &&
                    value.IntegerValue is null,
                InstallerRegistryValueKind.MultiString =>
                    value.BinaryBase64.Length == 0 &&
                    value.IntegerValue is null,
                InstallerRegistryValueKind.None or InstallerRegistryValueKind.Binary =>
                    value.StringValues.Count == 0 &&
                    IsBase64(value.BinaryBase64) &&
                    value.IntegerValue is null,
                InstallerRegistryValueKind.Dword =>
                    value.StringValues.Count == 0 &&
                    value.BinaryBase64.Length == 0 &&
                    value.IntegerValue is >= int.MinValue and <= uint.MaxValue,
                InstallerRegistryValueKind.Qword =>
                    value.StringValues.Count == 0 &&
                    value.BinaryBase64.Length == 0 &&
                    value.IntegerValue is not null,
                _ => false
            }
            : value.StringValues.Count == 0 && value.BinaryBase64.Length == 0 && value.IntegerValue is null;
    }

    private static bool StatesEqual(
        ComRegistryValueSnapshot left,
        ComRegistryValueSnapshot right)
    {
        // Identity is compared the way RegistryValueIdentity does it: key ignoring case, name
        // exact.
        if (left.View != right.View ||
            !string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(left.Name, right.Name, StringComparison.Ordinal) ||
            left.Existed != right.Existed)
        {
            return false;
        }

        // Two missing values are equal whatever data fields they carry; existing values must match
        // kind and every data field exactly.
        return !left.Existed ||
            left.Kind == right.Kind &&
            left.StringValues.SequenceEqual(right.StringValues, StringComparer.Ordinal) &&
            string.Equals(left.BinaryBase64, right.BinaryBase64, StringComparison.Ordinal) &&
            left.IntegerValue == right.IntegerValue;
    }

    private static bool IsBase64(string value)
    {
        try
        {
            // Only the FormatException matters here, so the decoded bytes are discarded.
            _ = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    internal static IReadOnlyList<ComRegistryValueSnapshot> ExpectedRegistration(string? programFiles = null, string? programFilesX86 = null)
    {
        // Explicit roots replace this machine's folders; an empty result from GetFolderPath fails
        // the check below.
        programFiles ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        programFilesX86 ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (string.IsNullOrWhiteSpace(programFiles) || string.IsNullOrWhiteSpace(programFilesX86))
        {
            throw new InvalidOperationException("The profiler COM registration roots are unavailable.");
        }
        // The 32-bit view points at the x86 DLL under the x86 Program Files folder, while HELPDIR
        // uses the x64 directory in both views.
        return [
            .. ExpectedForView(
                InstallerRegistryView.Registry64,
                Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "latest", "x64"),
                "win64",
                Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "latest", "x64")),
            .. ExpectedForView(
                InstallerRegistryView.Registry32,
                Path.Combine(programFilesX86, "Elrolix", "ElrolixProfiler", "latest", "x86"),
                "win32",
                Path.Combine(programFiles, "Elrolix", "ElrolixProfiler", "latest", "x64"))
        ];
    }

    internal static IReadOnlyList<ComRegistryValueSnapshot> ExpectedForView(
        InstallerRegistryView view,
        string profilerDirectory,
        string typeLibraryPlatform,
        string typeLibraryHelpDirectory)
    {
        // The same DLL path serves as the InprocServer32 default value and as the type library's
        // platform entry.
        string implementationPath = Path.Combine(profilerDirectory, "ElrolixProfiler.dll");
        const string classRoot = "Software\\Classes\\CLSID\\" + ClassId;
        const string typeLibraryRoot = "Software\\Classes\\TypeLib\\" +
            TypeLibraryId + "\\1.0";
        // Eighteen values: all are strings except FLAGS, a Dword of 0. An empty name targets the
        // key's default value.
        return
        [
            String(view, classRoot, string.Empty, "Profiler Class"),
            String(view, classRoot, "AppID", ApplicationId),
            String(view, classRoot + "\\InprocServer32", string.Empty, implementationPath),
            String(view, classRoot + "\\InprocServer32", "ThreadingModel", "Both"),
            String(view, classRoot + "\\ProgID", string.Empty, "ElrolixProfiler.Profiler.1"),
            String(view, classRoot + "\\VersionIndependentProgID", string.Empty, "ElrolixProfiler.Profiler"),
            String(view, classRoot + "\\TypeLib", string.Empty, TypeLibraryId),
            String(view, "Software\\Classes\\ElrolixProfiler.Profiler", string.Empty, "Profiler Class"),
            String(view, "Software\\Classes\\ElrolixProfiler.Profiler\\CLSID", string.Empty, ClassId),
            String(view, "Software\\Classes\\ElrolixProfiler.Profiler\\CurVer", string.Empty, "ElrolixProfiler.Profiler.1"),
            String(view, "Software\\Classes\\ElrolixProfiler.Profiler.1", string.Empty, "Profiler Class"),
            String(view, "Software\\Classes\\ElrolixProfiler.Profiler.1\\CLSID", string.Empty, ClassId),
            String(view, "Software\\Classes\\AppID\\" + ApplicationId, string.Empty, "ElrolixProfiler"),
            String(view, typeLibraryRoot, string.Empty, "Elrolix Profiler 1.0 Type Library"),
            String(view, typeLibraryRoot + "\\0\\" + typeLibraryPlatform, string.Empty, implementationPath),
            Dword(view, typeLibraryRoot + "\\FLAGS", string.Empty, 0),
            String(view, typeLibraryRoot + "\\HELPDIR", string.Empty, typeLibraryHelpDirectory),
            String(view, "Software\\Classes\\AppID\\ElrolixProfiler.DLL", "AppID", ApplicationId)
        ];
    }

    /// <summary>
    /// Builds an expected value marked as existing, of String kind, holding one string, which is
    /// the shape IsValidState requires for that kind.
    /// </summary>
    private static ComRegistryValueSnapshot String(
        InstallerRegistryView view,
        string key,
        string name,
        string value) => new()
        {
            View = view,
            Key = key,
            Name = name,
            Existed = true,
            Kind = InstallerRegistryValueKind.String,
            StringValues = [value]
        };

    /// <summary>
    /// Builds an existing Dword-kind expected value that carries only an integer.
    /// </summary>
    private static ComRegistryValueSnapshot Dword(
        InstallerRegistryView view,
        string key,
        string name,
        int value) => new()
        {
            View = view,
            Key = key,
            Name = name,
            Existed = true,
            Kind = InstallerRegistryValueKind.Dword,
            IntegerValue = value
        };

    /// <summary>
    /// Record equality compares View, Key and Name, and From upper-cases Key with the invariant
    /// culture, so key matching ignores case.
    /// </summary>
    private sealed record RegistryValueIdentity(
        InstallerRegistryView View,
        string Key,
        string Name)
    {
        public static RegistryValueIdentity From(
            ComRegistryValueSnapshot value)
            => new(value.View, value.Key.ToUpperInvariant(), value.Name);
    }

    private sealed record ExpectedValue(ComRegistryValueSnapshot State);
}
