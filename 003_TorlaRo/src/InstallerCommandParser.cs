/*
 * Checks the helper's two command-line arguments, an operation name and a journal id, and turns
 * them into an InstallerCommand. Any failed check makes TryParse return false with the command
 * left null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace TorlaRo;

internal static partial class InstallerCommandParser
{
    /// <summary>
    /// Operation names longer than this, or empty, are rejected before the dictionary is consulted.
    /// </summary>
    private const int MaximumOperationLength = 32;
    private const int JournalIdLength = 32;
    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, so "Commit" or "commit " finds
    /// no operation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, InstallerOperation> Operations =
        new Dictionary<string, InstallerOperation>(StringComparer.Ordinal)
        {
            ["preflight"] = InstallerOperation.Preflight,
            ["capture-suspend"] = InstallerOperation.CaptureSuspend,
            ["deregister"] = InstallerOperation.Deregister,
            ["uninstall-deregister"] = InstallerOperation.UninstallDeregister,
            ["resume"] = InstallerOperation.Resume,
            ["rollback"] = InstallerOperation.Rollback,
            ["commit"] = InstallerOperation.Commit,
            ["selector-switch"] = InstallerOperation.SelectorSwitch,
            ["selector-remove"] = InstallerOperation.SelectorRemove
        };

    public static bool TryParse(
        IReadOnlyList<string> arguments,
        [NotNullWhen(true)] out InstallerCommand? command)
    {
        command = null;
        // The cheap count and length checks run before the lookup and regex; for example, three
        // arguments, or a 31-character id, fail at once.
        if (arguments.Count != 2 || arguments[0].Length is > MaximumOperationLength or 0 ||
            arguments[1].Length != JournalIdLength ||
            !Operations.TryGetValue(arguments[0], out InstallerOperation operation) ||
            !JournalIdPattern().IsMatch(arguments[1]))
        {
            return false;
        }

        command = new InstallerCommand(operation, arguments[1]);
        return true;
    }

    /// <summary>
    /// The id must be exactly 32 lowercase hex digits, so an id containing an uppercase "A" is
    /// rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex JournalIdPattern();
}

internal sealed record InstallerCommand(InstallerOperation Operation, string JournalId);
