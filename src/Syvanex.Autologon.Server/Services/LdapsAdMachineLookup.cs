using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Resolves a machine SID against the configured AD domains over LDAPS, querying the
/// computer objects by their <c>objectSid</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LdapsAdMachineLookup(
    AutologonDbContext db,
    ILogger<LdapsAdMachineLookup> log) : IAdMachineLookup
{
    /// <summary>userAccountControl bit: ACCOUNTDISABLE.</summary>
    private const int AccountDisabled = 0x0002;

    public async Task<AdMachineLookupResult> FindBySidAsync(string sid, CancellationToken ct)
    {
        // The list is read fresh on every call, so a newly added domain takes effect for the next
        // lookup.
        var domains = await db.AdDomainConfigs.AsNoTracking().ToListAsync(ct);
        if (domains.Count == 0)
        {
            // Without a configured domain the domain enrollment path cannot work.
            // Log loudly so "why are no domain machines enrolling?" has an answer.
            log.LogError("Enrollment cannot resolve machine SID {Sid}: no AD domain is configured. The domain enrollment path requires an LDAPS connector (Settings → AD domains).", sid);
            return AdMachineLookupResult.NotConfigured();
        }

        byte[] sidBytes;
        try
        {
            var parsed = new SecurityIdentifier(sid);
            sidBytes = new byte[parsed.BinaryLength];
            parsed.GetBinaryForm(sidBytes, 0);
        }
        catch (Exception ex)
        {
            // A token that authenticated, but claims a SID that could not be a machine.
            log.LogError(ex, "Authenticated SID {Sid} is not a parsable security identifier", sid);
            // An unparsable SID is treated as not found rather than as a connector problem, since
            // no directory could hold it.
            return AdMachineLookupResult.NotFound();
        }

        string? connectorFailure = null;
        // Domains are tried in stored order and the first domain holding the SID decides the
        // result; a disabled hit stops the loop even if a later domain also holds the SID.
        foreach (var cfg in domains)
        {
            // The secret is decrypted before the try, so a decryption failure is not caught here
            // and ends the whole lookup instead of skipping the domain.
            var bindSecret = AgentConfigService.DecryptPassword(cfg.BindSecretProtected);
            try
            {
                // The LDAP calls are synchronous, so they run on the thread pool; cancellation
                // only stops the wait from starting, not a search already in flight.
                var hit = await Task.Run(() => Search(cfg, bindSecret, sidBytes), ct);
                if (hit is null)
                {
                    continue;
                }

                if (!hit.Enabled)
                {
                    log.LogWarning("Machine {Dn} (SID {Sid}) is disabled in {Domain}; enrollment refused",
                        hit.Record.DistinguishedName, sid, cfg.Domain);
                    return AdMachineLookupResult.Disabled();
                }

                return AdMachineLookupResult.Found(hit.Record);
            }
            catch (Exception ex)
            {
                // Carry the reason into the outcome too, so it is visible beyond the log.
                connectorFailure = $"{cfg.Domain} ({cfg.LdapsHost}:{cfg.LdapsPort}): {ex.GetType().Name}: {ex.Message}";
                log.LogError(ex, "LDAPS lookup of SID {Sid} failed against {Domain}", sid, cfg.Domain);
            }
        }

        // A connector failure outranks "not found": if any domain errored and none matched, the
        // SID cannot be called absent. Only the last failure's detail is kept.
        if (connectorFailure is not null)
        {
            return AdMachineLookupResult.ConnectorUnavailable(connectorFailure);
        }

        log.LogWarning("No computer object with SID {Sid} exists in any configured domain", sid);
        return AdMachineLookupResult.NotFound();
    }

    private static Hit? Search(AdDomainConfig cfg, string bindSecret, byte[] sidBytes)
    {
        using var conn = new LdapConnection(
            new LdapDirectoryIdentifier(cfg.LdapsHost, cfg.LdapsPort),
            new NetworkCredential(cfg.BindUsername, bindSecret))
        {
            AuthType = AuthType.Negotiate,
        };
        // LDAPS is required; the port in the config must therefore be a TLS port, not plain LDAP.
        conn.SessionOptions.SecureSocketLayer = true;
        conn.SessionOptions.ProtocolVersion = 3;
        conn.Bind();

        // Searching from the default naming context keeps the query inside the bound domain, so
        // each configured domain is searched on its own.
        var namingContext = ReadDefaultNamingContext(conn)
            ?? throw new InvalidOperationException("could not read the directory naming context");

        var filter = $"(&(objectCategory=computer)(objectSid={EscapeBinary(sidBytes)}))";
        var search = new SearchRequest(
            namingContext,
            filter,
            SearchScope.Subtree,
            "dNSHostName", "sAMAccountName", "userAccountControl", "distinguishedName");

        var response = (SearchResponse)conn.SendRequest(search);
        if (response.Entries.Count == 0)
        {
            return null;
        }

        // Only the first entry is used; a SID is expected to match at most one computer object.
        var entry = response.Entries[0];
        var sam = ReadAttribute(entry, "sAMAccountName") ?? "";
        // A missing or unparsable userAccountControl reads as 0, which counts as enabled.
        var uac = int.TryParse(ReadAttribute(entry, "userAccountControl"), out var u) ? u : 0;
        var dnsHostName = ReadAttribute(entry, "dNSHostName");
        if (string.IsNullOrWhiteSpace(dnsHostName))
        {
            // Computer objects get their dNSHostName populated by the OS on join; when it is
            // absent the short name is the best identification the directory can offer.
            dnsHostName = sam.TrimEnd('$');
        }

        var dn = entry.DistinguishedName ?? ReadAttribute(entry, "distinguishedName") ?? "";
        var record = new AdMachineRecord(
            Sid: new SecurityIdentifier(sidBytes, 0).Value,
            DnsHostName: dnsHostName,
            SamAccountName: sam,
            DomainName: DomainFromDistinguishedName(dn),
            DistinguishedName: dn);

        return new Hit(record, Enabled: (uac & AccountDisabled) == 0);
    }

    private static string? ReadAttribute(SearchResultEntry entry, string attribute)
    {
        var attr = entry.Attributes[attribute];
        if (attr is null || attr.Count == 0)
        {
            return null;
        }

        return attr[0]?.ToString();
    }

    /// <summary>Derives <c>corp.example.com</c> from <c>CN=X,OU=…,DC=corp,DC=example,DC=com</c>.</summary>
    private static string DomainFromDistinguishedName(string dn)
    {
        // For example "CN=PC1,OU=Ws,DC=corp,DC=example,DC=com" gives "corp.example.com"; a DN with
        // no DC parts gives an empty string.
        var labels = dn.Split(',', StringSplitOptions.TrimEntries)
            .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[3..]);
        return string.Join('.', labels);
    }

    /// <summary>
    /// Escapes a binary SID as an LDAP value: every byte as <c>\xx</c>. Raw bytes are
    /// unusable in a filter because SIDs may contain <c>\</c> and <c>*</c>.
    /// </summary>
    private static string EscapeBinary(byte[] bytes)
    {
        // For example bytes 01 05 give "\01\05"; two hex digits per byte match the LDAP filter
        // escape form.
        return string.Concat(bytes.Select(b => $"\\{b:X2}"));
    }

    /// <summary>Reads <c>defaultNamingContext</c> from the root DSE.</summary>
    private static string? ReadDefaultNamingContext(LdapConnection conn)
    {
        // A null base with base scope addresses the root DSE, which any bound session can read.
        var request = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext");
        var response = (SearchResponse)conn.SendRequest(request);
        if (response.Entries.Count == 0)
        {
            return null;
        }

        return ReadAttribute(response.Entries[0], "defaultNamingContext");
    }

    /// <summary>A located machine, together with whether its account is enabled.</summary>
    private sealed record Hit(AdMachineRecord Record, bool Enabled);
}
