/*
 * Reads and edits the live Windows firewall policy for IFirewallRuleStore. Every method creates
 * its own policy object, then either scans the rule collection by name or builds and adds a new
 * rule. Nothing is cached between calls.
 */
using System.Runtime.Versioning;

namespace Syvanex.Autologon.Server.Services.Firewall;

// Talks to the live firewall via the COM INetFwPolicy2 and INetFwRule
// interfaces, bound late. Rules are matched by exact name, ignoring case.
[SupportedOSPlatform("windows")]
public sealed class WindowsFirewallRuleStore : IFirewallRuleStore
{
    private const int DirectionIn = 1;
    private const int ActionAllow = 1;
    private const int ProtocolTcp = 6;
    /// <summary>
    /// int.MaxValue sets every profile bit, so the rule applies in all network profiles.
    /// </summary>
    private const int ProfilesAll = int.MaxValue;

    // The HNetCfg COM classes are resolved at runtime by ProgID.
    private static dynamic Policy() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;

    /// <summary>
    /// Returns every rule with that name, so duplicates all appear; an empty list means none.
    /// </summary>
    public IReadOnlyList<FirewallRuleInfo> Find(string exactName)
    {
        var matches = new List<FirewallRuleInfo>();
        dynamic policy = Policy();
        foreach (dynamic rule in policy.Rules)
        {
            var name = (string)rule.Name;
            // Matches keep the rule's own casing, and a null port list is reported as an empty
            // string.
            if (string.Equals(name, exactName, StringComparison.OrdinalIgnoreCase))
                matches.Add(new FirewallRuleInfo(name, (string)rule.LocalPorts ?? ""));
        }
        return matches;
    }

    public void AddInboundTcpAllow(string name, string port, string description, string group)
    {
        dynamic policy = Policy();
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        rule.Name = name;
        rule.Description = description;
        rule.Grouping = group;
        rule.Direction = DirectionIn;
        rule.Action = ActionAllow;
        rule.Protocol = ProtocolTcp;
        rule.LocalPorts = port;
        rule.Profiles = ProfilesAll;
        rule.Enabled = true;
        policy.Rules.Add(rule);
    }

    /// <summary>
    /// Changes only the first rule with that name; any later duplicates keep their old ports.
    /// </summary>
    public void SetLocalPorts(string exactName, string port)
    {
        dynamic policy = Policy();
        foreach (dynamic rule in policy.Rules)
        {
            if (!string.Equals((string)rule.Name, exactName, StringComparison.OrdinalIgnoreCase))
                continue;
            rule.LocalPorts = port;
            return;
        }
        throw new InvalidOperationException($"firewall rule '{exactName}' not found");
    }
}
