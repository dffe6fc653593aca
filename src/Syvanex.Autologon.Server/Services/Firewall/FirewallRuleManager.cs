using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Services.Firewall;

/// <summary>One inbound TCP allow rule the server expects to exist, and the port it must carry.</summary>
public sealed record ManagedRule(string Name, string Role, int Port);

/// <summary>
/// An inbound-allow rule currently present on the host whose name the server owns. It is surfaced so
/// the reconciler can compare its local ports with the configured port.
/// </summary>
public sealed record FirewallRuleInfo(string Name, string LocalPorts);

/// <summary>The outcome of reconciling one desired rule.</summary>
public sealed record FirewallRuleResult(string Name, int Port, FirewallOutcome Outcome, string? Error = null);

/// <summary>
/// Makes sure the Windows Firewall rules the Syvanex Autologon Manager server needs exist, and that
/// each one carries the port it is configured to serve.
///
/// <para>Why this exists. The agent dials OUT to the server, so the agent's own firewall is untouched.
/// But the server listens on several inbound ports — agent poll, agent enrollment, console HTTPS and
/// console HTTP — and a host with Windows Defender Firewall turned on blocks inbound connections to a
/// port no rule allows. This reconciler opens the server's own ports from the ports it is given, so
/// the open ports match the listeners.</para>
///
/// <para>Reconciliation, not "create if missing": create what is missing, rewrite a rule whose port
/// drifted, and leave a rule that already matches alone.</para>
///
/// <para>Two design points.</para>
/// <list type="number">
///   <item>
///     <description><b>Port management, never rule removal.</b> A rule that the server used to need but
///     no longer does is left alone.</description>
///   </item>
///   <item>
///     <description><b>Names are a contract; the port is management data.</b> Rules are looked up and
///     owned by their exact published <c>Name</c>. The local port is reconciled toward the
///     configuration.</description>
///   </item>
/// </list>
///
/// <para>A failure here never stops the service. Every change is wrapped, logged, and the outcome is
/// recorded in <see cref="FirewallRuleResult"/>; a host whose firewall rejects the change simply keeps
/// its existing rules and carries on.</para>
/// </summary>
public sealed class FirewallRuleManager
{
    private readonly IFirewallRuleStore _store;
    private readonly ILogger<FirewallRuleManager> _log;

    /// <summary>Windows Firewall rule group the rules are created under, so an administrator can find them.</summary>
    public const string Group = "Syvanex Autologon Manager Server";

    /// <summary>
    /// These strings are the rule names as well as the roles. Changing one orphans the rule already
    /// on hosts under the old name, because rules are never removed.
    /// </summary>
    public const string RoleAgentPoll = "Syvanex Autologon Manager Server - Agent poll (mTLS)";
    public const string RoleAgentEnroll = "Syvanex Autologon Manager Server - Agent enrollment";
    public const string RoleConsoleHttps = "Syvanex Autologon Manager Server - Console HTTPS";
    public const string RoleConsoleHttp = "Syvanex Autologon Manager Server - Console HTTP redirect";

    public FirewallRuleManager(IFirewallRuleStore store, ILogger<FirewallRuleManager> log)
    {
        _store = store;
        _log = log;
    }

    /// <summary>The four rules the server expects, with the role each one plays.</summary>
    public static IReadOnlyList<ManagedRule> Desired(FirewallPorts p) =>
    [
        new(RoleAgentPoll,    "agent poll (mutual TLS)", p.AgentPort),
        new(RoleAgentEnroll,  "agent enrollment",        p.EnrollPort),
        new(RoleConsoleHttps, "console HTTPS",           p.HttpsPort),
        new(RoleConsoleHttp,  "console HTTP (redirect to HTTPS, ACME HTTP-01)", p.HttpPort),
    ];

    /// <summary>
    /// Creates, rewrites, or leaves in place each desired rule so the server's inbound ports are open
    /// and each one carries the port the configuration names. Best effort: a failure on one rule never
    /// stops the rest and never stops the service. Returns the outcome for each rule.
    /// </summary>
    public IReadOnlyList<FirewallRuleResult> Reconcile(FirewallPorts ports, bool manageRules)
    {
        // The list is returned empty, not null, when management is off. A caller sees zero
        // outcomes rather than four Unchanged ones.
        var results = new List<FirewallRuleResult>();
        if (!manageRules)
        {
            _log.LogInformation(
                "Firewall rule management is off (Firewall:ManageRules=false); no rules created or changed. "
                + "Open the agent poll/enrollment and console ports by hand if this host's firewall blocks them.");
            return results;
        }

        // Each rule runs in its own try. A failure on the first rule still lets the remaining
        // three be checked.
        foreach (var rule in Desired(ports))
        {
            try
            {
                // This runs before any store call, so an out-of-range port never creates or
                // rewrites a rule. A port of 0 from an unset value, for example, is recorded as
                // Failed and the loop moves on to the next rule.
                if (rule.Port is < 1 or > 65535)
                {
                    results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Failed, "port out of range"));
                    _log.LogWarning(
                        "Firewall rule '{Rule}' skipped: port {Port} is not a valid TCP port.",
                        rule.Name, rule.Port);
                    continue;
                }
                // Invariant culture keeps the port string culture-neutral. The same string is used
                // both as the rule's local port and for comparing with an existing rule, so a
                // formatting difference would make a matching rule look drifted on every startup.
                var port = rule.Port.ToString(CultureInfo.InvariantCulture);

                // The lookup is by exact name, because the name is the ownership contract. A rule
                // renamed by hand is no longer found, and a fresh rule is created next to it.
                IReadOnlyList<FirewallRuleInfo> existing = _store.Find(rule.Name);
                if (existing.Count == 0)
                {
                    _store.AddInboundTcpAllow(
                        rule.Name,
                        port,
                        $"Allows inbound TCP {port} for the Syvanex Autologon Manager server ({rule.Role}). "
                            + "Created and kept in step with the configured port by the service at startup; "
                            + "set Firewall:ManageRules=false to manage this rule yourself.",
                        Group);
                    results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Created));
                    _log.LogInformation("Firewall rule created: '{Rule}' inbound TCP {Port}.", rule.Name, port);
                }
                else if (existing.Count == 1 && existing[0].LocalPorts.Trim() == port)
                {
                    // Already open on the port the configuration wants — the steady state.
                    results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Unchanged));
                }
                else if (existing.Count == 1)
                {
                    // The rule exists on a port the configuration no longer names. Re-point the rule
                    // rather than leaving it allowing a port nothing listens on.
                    var before = existing[0].LocalPorts;
                    // Only a single rule whose ports differ reaches here, so the rewrite never
                    // touches a name shared by several rules. The earlier branches make sure of
                    // that.
                    _store.SetLocalPorts(rule.Name, port);
                    results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Updated));
                    _log.LogInformation(
                        "Firewall rule updated: '{Rule}' port {Old} -> {Port}.",
                        rule.Name, before, port);
                }
                else
                {
                    // Two or more rules share a name. Leave them; the logged warning is the signal for
                    // an administrator.
                    results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Unchanged));
                    // Duplicates are reported as Unchanged, not Failed, so only the warning
                    // distinguishes them from the steady state.
                    _log.LogWarning(
                        "Firewall: {Count} rules are named '{Rule}'; leaving them as they are.",
                        existing.Count, rule.Name);
                }
            }
            catch (Exception ex)
            {
                // The server keeps running; the reason is recorded and logged.
                results.Add(new FirewallRuleResult(rule.Name, rule.Port, FirewallOutcome.Failed, ex.Message));
                // The exception is logged and swallowed so a firewall refusal, such as missing
                // rights, never stops startup. Its message also goes into the result for the
                // caller.
                _log.LogWarning(
                    ex,
                    "Could not create or update firewall rule '{Rule}' (TCP {Port}). The server keeps running; "
                        + "open the port by hand or fix the cause. Set Firewall:ManageRules=false to silence this.",
                    rule.Name, rule.Port);
            }
        }
        // The result holds one entry per desired rule in Desired order, including skipped and
        // failed ones.
        return results;
    }

    /// <summary>The exact names this feature owns.</summary>
    public static IReadOnlyList<string> OwnedRuleNames { get; } =
    [
        RoleAgentPoll, RoleAgentEnroll, RoleConsoleHttps, RoleConsoleHttp,
    ];
}
