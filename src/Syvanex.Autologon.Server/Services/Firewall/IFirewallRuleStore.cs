namespace Syvanex.Autologon.Server.Services.Firewall;

/// <summary>The host firewall's rule list, as <see cref="FirewallRuleManager"/> reads and changes it.</summary>
public interface IFirewallRuleStore
{
    /// <summary>Every rule with this name (ignoring case); empty when none.</summary>
    IReadOnlyList<FirewallRuleInfo> Find(string exactName);

    void AddInboundTcpAllow(string name, string port, string description, string group);

    void SetLocalPorts(string exactName, string port);
}

/// <summary>What reconciling one rule did.</summary>
public enum FirewallOutcome
{
    Unchanged,
    Created,
    Updated,
    Failed,
}
