// Stand-in for the Windows registry's local machine hive, used only off Windows: values live in
// registry.json in the current folder as a JSON array of ComRegistryValueSnapshot records. It keeps
// WindowsInstallerRegistryStore's semantics: keys and names match case-insensitively, an absent
// value reads as missing, only existing values can be written, and deleting an absent value does
// nothing. It also answers what the machine holds under SOFTWARE\Microsoft\InetStp (the IIS version),
// and each service's Environment value under SYSTEM\CurrentControlSet\Services\<name>.
using Microsoft.Win32;

namespace TorlaRo;

internal sealed class StandInRegistryStore : IInstallerRegistryStore
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    public ComRegistryValueSnapshot Read(InstallerRegistryView view, string key, string name)
    {
        var stored = Load().FirstOrDefault(value => Matches(value, view, key, name));
        return stored is null
            ? new ComRegistryValueSnapshot { View = view, Key = key, Name = name }
            : AsStored(stored, view, key, name);
    }

    public void Write(ComRegistryValueSnapshot value)
    {
        if (!value.Existed)
        {
            throw new InvalidDataException(
                "A missing profiler COM value cannot be written.");
        }

        var values = Load();
        var stored = AsStored(value, value.View, value.Key, value.Name);
        var index = values.FindIndex(item => Matches(item, value.View, value.Key, value.Name));
        if (index < 0)
        {
            values.Add(stored);
        }
        else
        {
            values[index] = stored;
        }

        StandInWindowsHost.Save(StandInWindowsHost.RegistryPath, values);
    }

    public void Delete(InstallerRegistryView view, string key, string name)
    {
        var values = Load();
        if (values.RemoveAll(value => Matches(value, view, key, name)) > 0)
        {
            StandInWindowsHost.Save(StandInWindowsHost.RegistryPath, values);
        }
    }

    /// <summary>
    /// A service's Environment value as the registry reads it back (a string array for a
    /// multi-string), or null when there is none.
    /// </summary>
    internal static object? ReadServiceEnvironment(string serviceName, out RegistryValueKind kind)
    {
        var value = new StandInRegistryStore().Read(InstallerRegistryView.Registry64, ServicesKey + serviceName, "Environment");
        kind = value.Existed ? Enum.Parse<RegistryValueKind>(value.Kind.ToString(), ignoreCase: true) : RegistryValueKind.Unknown;
        return !value.Existed ? null : value.Kind switch
        {
            InstallerRegistryValueKind.MultiString => value.StringValues.ToArray(),
            InstallerRegistryValueKind.String or InstallerRegistryValueKind.ExpandString => value.StringValues.Single(),
            InstallerRegistryValueKind.Dword or InstallerRegistryValueKind.Qword => value.IntegerValue,
            _ => Convert.FromBase64String(value.BinaryBase64),
        };
    }

    /// <summary>
    /// Writes a service's Environment value as a multi-string; no entries delete it.
    /// </summary>
    internal static void WriteServiceEnvironment(string serviceName, IReadOnlyList<string> entries)
    {
        if (entries.Count == 0)
        {
            new StandInRegistryStore().Delete(InstallerRegistryView.Registry64, ServicesKey + serviceName, "Environment");
            return;
        }

        new StandInRegistryStore().Write(new ComRegistryValueSnapshot
        {
            View = InstallerRegistryView.Registry64,
            Key = ServicesKey + serviceName,
            Name = "Environment",
            Existed = true,
            Kind = InstallerRegistryValueKind.MultiString,
            StringValues = entries.ToArray(),
        });
    }

    private static List<ComRegistryValueSnapshot> Load() =>
        StandInWindowsHost.Load<List<ComRegistryValueSnapshot>>(StandInWindowsHost.RegistryPath);

    private static bool Matches(ComRegistryValueSnapshot value, InstallerRegistryView view, string key, string name) =>
        value.View == view &&
        string.Equals(value.Key, key, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the payload field the kind uses, in the form the registry gives back (a DWORD
    /// reads back signed), as a value written to the registry and read again would be.
    /// </summary>
    private static ComRegistryValueSnapshot AsStored(
        ComRegistryValueSnapshot value,
        InstallerRegistryView view,
        string key,
        string name)
    {
        var snapshot = new ComRegistryValueSnapshot
        {
            View = view,
            Key = key,
            Name = name,
            Existed = true,
            Kind = value.Kind,
        };
        return value.Kind switch
        {
            InstallerRegistryValueKind.String or InstallerRegistryValueKind.ExpandString =>
                snapshot with { StringValues = [value.StringValues.Single()] },
            InstallerRegistryValueKind.MultiString =>
                snapshot with { StringValues = value.StringValues.ToArray() },
            InstallerRegistryValueKind.Binary or InstallerRegistryValueKind.None =>
                snapshot with { BinaryBase64 = Convert.ToBase64String(Convert.FromBase64String(value.BinaryBase64)) },
            InstallerRegistryValueKind.Dword =>
                snapshot with { IntegerValue = (int)value.IntegerValue!.Value },
            InstallerRegistryValueKind.Qword =>
                snapshot with { IntegerValue = value.IntegerValue!.Value },
            _ => throw new InvalidDataException(
                "A profiler COM registry value has an unsupported type."),
        };
    }
}
