// Stand-in for the Windows Firewall policy's rule collection, used only off Windows: rules live in
// firewall.json in the current folder as a JSON array of FirewallRuleSnapshot records. Like the
// firewall, it holds only the rule's own fields (Ownership and Fingerprint are the engine's and are
// kept at their defaults), names match case-insensitively, and removing an absent name does nothing.
namespace TorlaRo;

internal sealed class StandInFirewallRulePolicy : IFirewallRulePolicy
{
    public FirewallRuleSnapshot? TryGet(string name) =>
        Load().FirstOrDefault(rule => Matches(rule, name)) is { } rule ? AsStored(rule) : null;

    public void Add(FirewallRuleSnapshot rule)
    {
        var rules = Load();
        rules.Add(AsStored(rule));
        StandInWindowsHost.Save(StandInWindowsHost.FirewallPath, rules);
    }

    public void Remove(string name)
    {
        var rules = Load();
        if (rules.RemoveAll(rule => Matches(rule, name)) > 0)
        {
            StandInWindowsHost.Save(StandInWindowsHost.FirewallPath, rules);
        }
    }

    private static List<FirewallRuleSnapshot> Load() =>
        StandInWindowsHost.Load<List<FirewallRuleSnapshot>>(StandInWindowsHost.FirewallPath);

    private static bool Matches(FirewallRuleSnapshot rule, string name) =>
        string.Equals(rule.Name, name, StringComparison.OrdinalIgnoreCase);

    private static FirewallRuleSnapshot AsStored(FirewallRuleSnapshot rule) =>
        rule with { Ownership = default, Fingerprint = string.Empty };
}
