using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Enforces credential-to-machine assignment rules (invariant I3).
///
/// Stateless, so it is testable without a server. The server holds the
/// authenticated domain for an agent, so this runs server-side,
/// authoritative against the database.
///
/// I3 is strict: a domain credential may ONLY go to a domain-class agent in
/// the matching domain — never to a workgroup machine. If such a machine
/// should authenticate to the domain, it gets re-enrolled into the domain:
/// Kerberos then yields a Domain-class identity and the assignment is
/// allowed on the normal path.
/// </summary>
public static class CredentialAssignmentPolicy
{
    /// <param name="agentClass">The agent's bound identity class.</param>
    /// <param name="agentDomain">The agent's bound domain (Domain class), or null.</param>
    /// <param name="credType">The credential's account type.</param>
    /// <param name="credentialDomain">The credential's domain_name, or null for a local credential.</param>
    /// <returns>(allowed, reason-if-denied).</returns>
    public static (bool Allowed, string? Reason) Validate(
        AgentIdentityClass agentClass, string? agentDomain,
        CredentialType credType, string? credentialDomain)
    {
        // Local credentials have no domain; any agent may hold one.
        if (credType != CredentialType.ActiveDirectory)
        {
            // Any non-ActiveDirectory type is treated as local and allowed on every agent class.
            return (true, null);
        }

        // Rejects every non-Domain class, not only workgroup, before the domain is looked at.
        if (agentClass != AgentIdentityClass.Domain)
        {
            return (false,
                "A domain (Active Directory) credential cannot be assigned to a workgroup-class agent; a " +
                "workgroup agent may only hold a local account (enrollment-identity invariant I3). " +
                "If this machine is domain-joined, re-enroll it so it authenticates with Kerberos.");
        }

        // A blank or whitespace domain is rejected here so the comparison below never matches an
        // empty domain against an empty credential domain.
        if (string.IsNullOrWhiteSpace(agentDomain))
        {
            return (false,
                "This agent is domain-class but has no recorded authenticated domain, so a domain " +
                "credential cannot be matched to it. Re-enroll the agent.");
        }

        // Ordinal, case-insensitive comparison: "CORP" matches "corp", but a null credential
        // domain never matches, since agentDomain is non-empty here.
        if (!string.Equals(agentDomain, credentialDomain, StringComparison.OrdinalIgnoreCase))
        {
            return (false,
                $"This credential is for domain '{credentialDomain}', but the agent authenticated as a " +
                $"member of '{agentDomain}'. A domain credential may only be assigned to a machine in " +
                "its own domain (enrollment-identity invariant I3).");
        }

        return (true, null);
    }
}
