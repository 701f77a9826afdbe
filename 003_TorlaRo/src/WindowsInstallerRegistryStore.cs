/*
 * Reads, writes and deletes single values under HKEY_LOCAL_MACHINE in an explicit 32-bit or 64-bit
 * registry view, converting between Win32 value kinds and a snapshot record. Read captures a
 * value, or a snapshot marked as not existing, so it can later be put back. Write restores an
 * existing snapshot with its original kind, and Delete removes a value. Each call opens and
 * disposes its own base key and subkey, so no registry handle is shared between calls.
 */
using Microsoft.Win32;

namespace TorlaRo;

internal sealed class WindowsInstallerRegistryStore : IInstallerRegistryStore
{
    public ComRegistryValueSnapshot Read(InstallerRegistryView view, string key, string name)
    {
        // An unrecognised view throws InvalidDataException before the registry is touched.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ToRegistryView(view));
        using var subkey = root.OpenSubKey(key, writable: false);
        // A missing key and a missing value give the same snapshot with Existed left false.
        // Because presence is checked first, a null from GetValue afterwards is treated as an
        // error rather than as absence.
        if (subkey is null ||
            Array.IndexOf(subkey.GetValueNames(), name) < 0)
        {
            return Missing(view, key, name);
        }

        var kind = subkey.GetValueKind(name);
        // DoNotExpandEnvironmentNames keeps ExpandString data unexpanded, for example
        // "%SystemRoot%\x.dll", so Write stores the same text again.
        var value = subkey.GetValue(
                name,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) ??
            throw new InvalidDataException(
                "A profiler COM registry value could not be captured.");
        return FromRegistryValue(view, key, name, kind, value);
    }

    public void Write(ComRegistryValueSnapshot value)
    {
        // A snapshot of an absent value has no data to write; absence is restored through Delete
        // instead.
        if (!value.Existed)
        {
            throw new InvalidDataException(
                "A missing profiler COM value cannot be written.");
        }

        using var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            ToRegistryView(value.View));
        // CreateSubKey opens the key if it exists and creates the whole path if it does not, so a
        // restore still works after the key was removed.
        using var subkey = root.CreateSubKey(value.Key, writable: true) ??
            throw new IOException(
                "A profiler COM registry key could not be restored.");
        subkey.SetValue(
            value.Name,
            ToRegistryValue(value),
            ToRegistryValueKind(value.Kind));
    }

    public void Delete(InstallerRegistryView view, string key, string name)
    {
        using var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            ToRegistryView(view));
        using var subkey = root.OpenSubKey(key, writable: true);
        // A missing key or value is a no-op, so Delete can be called again without failing.
        subkey?.DeleteValue(name, throwOnMissingValue: false);
    }

    private static ComRegistryValueSnapshot FromRegistryValue(
        InstallerRegistryView view,
        string key,
        string name,
        RegistryValueKind kind,
        object value)
    {
        // FromRegistryValueKind runs first, so a kind it cannot map, such as Unknown, throws here.
        var snapshot = new ComRegistryValueSnapshot
        {
            View = view,
            Key = key,
            Name = name,
            Existed = true,
            Kind = FromRegistryValueKind(kind),
        };
        // Strings become a one-element array, binary data and None become base64, and both integer
        // kinds become a long.
        return kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString =>
                snapshot with { StringValues = [(string)value] },
            RegistryValueKind.MultiString =>
                snapshot with { StringValues = (string[])value },
            RegistryValueKind.Binary or RegistryValueKind.None =>
                snapshot with { BinaryBase64 = Convert.ToBase64String((byte[])value) },
            RegistryValueKind.DWord =>
                snapshot with { IntegerValue = Convert.ToInt64(value) },
            RegistryValueKind.QWord =>
                snapshot with { IntegerValue = (long)value },
            _ => throw new InvalidDataException(
                "A profiler COM registry value has an unsupported type."),
        };
    }

    /// <summary>
    /// The null-forgiving reads assume the snapshot carries the field that matches its Kind, as
    /// Read produces. Single throws if a String or ExpandString snapshot does not hold exactly one
    /// element.
    /// </summary>
    private static object ToRegistryValue(ComRegistryValueSnapshot value) =>
        value.Kind switch
        {
            InstallerRegistryValueKind.String or InstallerRegistryValueKind.ExpandString =>
                value.StringValues!.Single(),
            InstallerRegistryValueKind.MultiString =>
                value.StringValues!.ToArray(),
            InstallerRegistryValueKind.Binary or InstallerRegistryValueKind.None =>
                Convert.FromBase64String(value.BinaryBase64!),
            InstallerRegistryValueKind.Dword =>
                (int)value.IntegerValue!.Value,
            InstallerRegistryValueKind.Qword =>
                value.IntegerValue!.Value,
            _ => throw new InvalidDataException(
                "A profiler COM registry value has an unsupported type."),
        };

    /// <summary>
    /// Existed stays false and no data field is set.
    /// </summary>
    private static ComRegistryValueSnapshot Missing(
        InstallerRegistryView view,
        string key,
        string name) =>
        new()
        {
            View = view,
            Key = key,
            Name = name,
        };

    private static RegistryView ToRegistryView(InstallerRegistryView view) =>
        view switch
        {
            InstallerRegistryView.Registry64 => RegistryView.Registry64,
            InstallerRegistryView.Registry32 => RegistryView.Registry32,
            _ => throw new InvalidDataException(
                "The profiler COM registry view is invalid."),
        };

    private static InstallerRegistryValueKind FromRegistryValueKind(
        RegistryValueKind kind) =>
        kind switch
        {
            RegistryValueKind.None => InstallerRegistryValueKind.None,
            RegistryValueKind.String => InstallerRegistryValueKind.String,
            RegistryValueKind.ExpandString =>
                InstallerRegistryValueKind.ExpandString,
            RegistryValueKind.MultiString =>
                InstallerRegistryValueKind.MultiString,
            RegistryValueKind.Binary => InstallerRegistryValueKind.Binary,
            RegistryValueKind.DWord => InstallerRegistryValueKind.Dword,
            RegistryValueKind.QWord => InstallerRegistryValueKind.Qword,
            _ => throw new InvalidDataException(
                "The profiler COM registry value kind is invalid."),
        };

    private static RegistryValueKind ToRegistryValueKind(
        InstallerRegistryValueKind kind) =>
        kind switch
        {
            InstallerRegistryValueKind.None => RegistryValueKind.None,
            InstallerRegistryValueKind.String => RegistryValueKind.String,
            InstallerRegistryValueKind.ExpandString =>
                RegistryValueKind.ExpandString,
            InstallerRegistryValueKind.MultiString =>
                RegistryValueKind.MultiString,
            InstallerRegistryValueKind.Binary => RegistryValueKind.Binary,
            InstallerRegistryValueKind.Dword => RegistryValueKind.DWord,
            InstallerRegistryValueKind.Qword => RegistryValueKind.QWord,
            _ => throw new InvalidDataException(
                "The profiler COM registry value kind is invalid."),
        };
}
