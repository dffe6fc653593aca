/*
 * Command-line client for the local autologon agent service. Most commands map the typed word to a
 * service verb; SendAsync sends it as one JSON line over the named pipe, and PrintResponse formats
 * the one-line JSON reply. restore-logon-policy goes straight to LogonPolicyManager without the
 * pipe. diag reads credential provider, filter and Winlogon registry state into a DiagReport,
 * probes the agent with two pipe requests, and prints text or JSON. Exit codes are: 0 success, 1
 * usage or error reply, 2 timeout, 3 access denied, and 4 or 5 from restore or diag checks.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Syvanex.Autologon.Agent.Ipc;
using Syvanex.Autologon.Agent.Session;
using Microsoft.Extensions.Logging.Abstractions;

internal class Program
{
    /// <summary>
    /// Dispatches on args[0] only, and later arguments are ignored except by diag. No arguments
    /// prints usage and returns 1, while an explicit help word prints the same usage and returns 0.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            PrintUsage();
            return 1;
        }

        // --json is accepted anywhere in the argument list, so "diag x --json" also switches to
        // JSON output.
        if (args[0].Equals("diag", StringComparison.OrdinalIgnoreCase))
            return await DiagAsync(args.Any(a => a.Equals("--json", StringComparison.OrdinalIgnoreCase)));

        if (args[0].Equals("restore-logon-policy", StringComparison.OrdinalIgnoreCase))
        {
            // Registry-only recovery for the uninstall path — works even when the
            // Agent service is already gone.
            var report = new LogonPolicyManager(NullLogger.Instance).RestoreOriginals();
            foreach (var a in report.Actions)
                Console.WriteLine(a);
            Console.WriteLine(
                $"Logon policy restore: {report.Restored} group(s) restored, {report.Failed} failed, " +
                $"backup {(report.BackupRemoved ? "removed" : "kept")}");
            // Any failed group gives exit 4, even if other groups were restored. diag also returns
            // 4, but there it means the provider is not registered.
            return report.Failed == 0 ? 0 : 4;
        }

        // Friendly words map to service verbs. Any other word is forwarded exactly as typed, so a
        // raw verb such as get-status also reaches the service. Its output then takes
        // PrintResponse's default indented-JSON branch, because that switch looks at args[0] and
        // not at the mapped verb.
        var verb = args[0].ToLowerInvariant() switch
        {
            "status" => "get-status",
            "config" => "show-config",
            "checkin" => "force-checkin",
            "test-logon" => "trigger-test-logon",
            "--help" or "help" or "-h" => null,
            _ => args[0],
        };

        if (verb == null)
        {
            PrintUsage();
            return 0;
        }

        // One 10-second budget covers connecting, writing and waiting for the reply. A service
        // that accepts the connection but never answers also ends as OperationCanceledException
        // and exit 2.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var response = await SendAsync(verb, cts.Token);
            // args[0] is passed instead of verb so the formatter choice follows the word the user
            // typed.
            return PrintResponse(args[0], response) ? 0 : 1;
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            Console.Error.WriteLine("Error: timed out connecting to SyvanexAutologonAgent service.");
            Console.Error.WriteLine("Is the service running? Use: sc query SyvanexAutologonAgent");
            return 2;
        }
        catch (UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Error: access denied. Run this tool as an Administrator.");
            return 3;
        }
        catch (Exception ex)
        {
            // Catches everything else, including the InvalidDataException SendAsync throws when
            // the pipe closes without a reply line, and ends with exit 1.
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Each call opens its own connection for exactly one request/response pair: one
    /// newline-terminated JSON request out, one line back. A null read means the service closed the
    /// pipe before answering and becomes InvalidDataException. Callers must treat the token as
    /// covering the whole exchange, not only the connect.
    /// </summary>
    internal static async Task<string> SendAsync(string verb, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", "SyvanexAutologonAgent",
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ct);

        // leaveOpen stops the reader and writer from closing the pipe when they are disposed. The
        // pipe's own using disposes it last, after both.
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };

        var request = JsonSerializer.Serialize(new IpcRequest { Verb = verb });
        await writer.WriteLineAsync(request);
        await writer.FlushAsync(ct);

        return await reader.ReadLineAsync(ct)
            ?? throw new InvalidDataException("Empty response from service");
    }

    /// <summary>
    /// Returns true when something was printed for a successful reply and false for a
    /// service-reported error. A reply that is not valid JSON is echoed raw and still counts as
    /// success, so Main exits 0.
    /// </summary>
    internal static bool PrintResponse(string originalVerb, string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch { Console.WriteLine(json); return true; }

        var ok = root?["ok"]?.GetValue<bool>();
        // A missing or null "ok" counts as failure, printed to stderr; Main then returns 1.
        if (ok != true)
        {
            // A failure reply without an "error" string still gets a message, "Unknown error", so
            // stderr never shows an empty reason.
            var error = root?["error"]?.GetValue<string>() ?? "Unknown error";
            Console.Error.WriteLine("Service returned error: " + error);
            return false;
        }

        var data = root?["data"];
        // A successful reply with no data object prints just OK, whichever command was used.
        if (data == null) { Console.WriteLine("OK"); return true; }

        // Lower-casing lets "STATUS" or "Config" reach their formatters, matching how Main mapped
        // them case-insensitively.
        switch (originalVerb.ToLowerInvariant())
        {
            case "status":
                PrintStatus(data);
                break;

            case "config":
                PrintConfig(data);
                break;

            default:
                Console.WriteLine(data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                break;
        }
        return true;
    }

    /// <summary>
    /// Reads optional fields from the get-status payload, and absent text fields print as "-". The
    /// port is nullable and interpolated directly, so a missing agentPort leaves nothing after the
    /// colon, e.g. "host:".
    /// </summary>
    internal static void PrintStatus(JsonNode data)
    {
        var status = data["status"]?.GetValue<string>() ?? "-";
        var agentId = data["agentId"]?.GetValue<string>() ?? "-";
        var server = data["serverAddress"]?.GetValue<string>() ?? "-";
        var agentPort = data["agentPort"]?.GetValue<int?>();
        var configVersion = data["configVersion"]?.GetValue<long?>();
        var poll = data["pollIntervalSeconds"]?.GetValue<int?>();
        var lastPoll = data["lastPollAt"]?.GetValue<string>();
        var lastPollOk = data["lastPollOk"]?.GetValue<bool?>();
        var enrollmentProblem = data["enrollmentProblem"]?.GetValue<string>();
        var autoLogonFailure = data["autoLogonFailure"]?.GetValue<string>();

        Console.WriteLine($"Status          : {status}");
        Console.WriteLine($"AgentId         : {agentId}");
        Console.WriteLine($"Server          : {server}:{agentPort}");
        Console.WriteLine($"Config version  : {configVersion?.ToString() ?? "-"}");
        Console.WriteLine($"Poll interval   : {poll?.ToString() ?? "-"}s");
        // With lastPoll present, lastPollOk true prints OK, false prints FAILED and absent prints
        // "-". Without lastPoll the line reads "never" whatever lastPollOk says.
        Console.WriteLine(lastPoll != null
            ? $"Last poll       : {lastPoll} ({(lastPollOk == true ? "OK" : lastPollOk == false ? "FAILED" : "-")})"
            : "Last poll       : never");
        // The enrollment and auto-logon lines appear only when the service sends those fields, so
        // a healthy agent shows neither.
        if (enrollmentProblem != null)
            Console.WriteLine($"Enrollment      : {enrollmentProblem}");
        if (autoLogonFailure != null)
            Console.WriteLine($"Auto-logon      : {autoLogonFailure}");
    }

    /// <summary>
    /// Formats the show-config payload. Unlike PrintStatus, a missing configVersion or poll
    /// interval interpolates as empty text rather than "-", e.g. "Poll interval   : s". Absent
    /// boolean flags print False.
    /// </summary>
    internal static void PrintConfig(JsonNode data)
    {
        long? cv = data["configVersion"]?.GetValue<long>();
        bool al = data["autoLogon"]?.GetValue<bool>() ?? false;
        bool au = data["autoUnlock"]?.GetValue<bool>() ?? false;
        bool ar = data["autoRelogon"]?.GetValue<bool>() ?? false;
        bool rot = data["rotationEnabled"]?.GetValue<bool>() ?? false;
        int? poll = data["pollIntervalSeconds"]?.GetValue<int>();
        var cred = data["credential"];
        var lastRotatedAt = data["lastRotatedAt"]?.GetValue<string>();
        bool licensed = data["licensedForAutoLogon"]?.GetValue<bool>() ?? true; // pre-licensing default: true
        // The gate falls back to the seat flag, so a reply carrying neither field reads as
        // licensed with the gate open, and the result is OK.
        bool gateOpen = data["licenseGateOpen"]?.GetValue<bool>() ?? licensed;
        var deadline = data["licenseCheckDeadlineUtc"]?.GetValue<string>();

        Console.WriteLine($"Config version  : {cv}");
        Console.WriteLine($"Auto-logon      : {al}");
        Console.WriteLine($"Auto-unlock     : {au}");
        Console.WriteLine($"Auto-relogon    : {ar}");
        Console.WriteLine($"Rotation        : {rot}");
        Console.WriteLine($"Last rotated    : {lastRotatedAt ?? "never"}");
        Console.WriteLine($"Poll interval   : {poll}s");

        // The seat check wins over the gate. licensed false gives NO SEAT even if licenseGateOpen
        // is true, and licensed true with licenseGateOpen false gives EXPIRED.
        string licenseState = !licensed ? "NO SEAT (auto-logon disabled by server license)"
                            : !gateOpen ? "EXPIRED (offline past fail-safe deadline — auto-logon disabled)"
                            : "OK";
        Console.WriteLine($"License         : {licenseState}");
        // Only the presence of licenseCheckDeadlineUtc is tested. Its text is printed as received,
        // without parsing.
        Console.WriteLine($"License re-check: {(deadline is null ? "no deadline (server pre-licensing)" : "valid until " + deadline)}");

        if (cred != null)
        {
            var type = cred["type"]?.GetValue<string>() ?? "-";
            var username = cred["username"]?.GetValue<string>() ?? "-";
            var domain = cred["domain"]?.GetValue<string>() ?? "";
            bool hasPw = cred["hasPassword"]?.GetValue<bool>() ?? false;
            var fullUser = string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
            // Only the hasPassword flag is shown, so this output never carries a password value.
            Console.WriteLine($"Credential      : {type} / {fullUser} / password: {(hasPw ? "set" : "none")}");
        }
        else
        {
            Console.WriteLine($"Credential      : none");
        }
    }

    internal static void PrintUsage()
    {
        // Lists the commands Main recognizes, apart from raw verbs, which are passed through
        // unmapped.
        Console.WriteLine("autologon-cli — Syvanex Autologon Manager Agent diagnostic tool");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  autologon-cli status          Show agent status");
        Console.WriteLine("  autologon-cli config          Show current config (no passwords)");
        Console.WriteLine("  autologon-cli checkin         Trigger immediate poll");
        Console.WriteLine("  autologon-cli test-logon      Test logon (Phase 3+ only)");
        Console.WriteLine("  autologon-cli diag [--json]   Full registration/coexistence/rotation diagnostic");
        Console.WriteLine("  autologon-cli restore-logon-policy   Restore the original legal notice / Ctrl-Alt-Del / auto-logon values (registry only; used by uninstall)");
        Console.WriteLine();
        Console.WriteLine("Requires: Administrator privilege, SyvanexAutologonAgent service running.");
    }

    /// <summary>
    /// Local, admin-only diagnostic — registry checks plus a short IPC probe to the
    /// running Agent. Reports whether our provider is registered, whether policy excludes it,
    /// which other providers and filters coexist, and whether a native AutoAdminLogon entry
    /// is configured. Exit codes: 0 = passed, 4 = our provider isn't registered,
    /// 5 = our provider is listed by the excluded credential providers policy.
    /// </summary>
    internal static async Task<int> DiagAsync(bool jsonOutput)
    {
        // EnumerateProviders filters on the same literal CLSID, so the two must change together.
        const string providerClsid = "{5F9FEBE7-0E86-42D2-9467-CB814B38B3D4}";

        const string winlogonPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        const string providersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        const string filtersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";
        const string excludedProvidersPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\System\ExcludedCredentialProviders";

        var report = new DiagReport { GeneratedAtUtc = DateTimeOffset.UtcNow, Hostname = Environment.MachineName, ProviderClsid = providerClsid };

        // All checks read HKEY_LOCAL_MACHINE through the default registry view for this process.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

        using (var ntVersion = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            report.OsProductName = ntVersion?.GetValue("ProductName") as string ?? "unknown";
            var build = ntVersion?.GetValue("CurrentBuildNumber") as string ?? "?";
            var ubr = ntVersion?.GetValue("UBR");
            // UBR is appended only when present, e.g. build "19045" with UBR 3803 gives
            // "19045.3803". A missing NT version key yields "unknown" and "?".
            report.OsBuild = ubr != null ? $"{build}.{ubr}" : build;
        }

        // Registration means only that the provider's key exists under Credential Providers. Its
        // contents are not inspected.
        using (var regKey = hklm.OpenSubKey($@"{providersPath}\{providerClsid}"))
            report.ProviderRegistered = regKey != null;

        using (var clsidKey = hklm.OpenSubKey($@"SOFTWARE\Classes\CLSID\{providerClsid}\InprocServer32"))
        {
            report.ProviderDllPath = clsidKey?.GetValue(null) as string;
            // The check is false when the InprocServer32 default value is absent or not a string,
            // and also when it names a file that does not exist.
            report.ProviderDllExistsOnDisk = report.ProviderDllPath is not null && File.Exists(report.ProviderDllPath);
        }

        report.ExcludedByGpo = ExcludedProvidersPolicy.Lists(ExcludedProvidersPolicy.Read(hklm), providerClsid);
        // The result of ExcludedProvidersPolicy is OR-ed with a direct scan of the policy key. A
        // matching subkey name or value name can set the flag, and nothing here clears it once
        // set.
        using (var policyKey = hklm.OpenSubKey(excludedProvidersPolicyPath))
            if (policyKey is not null)
                report.ExcludedByGpo |= policyKey.GetSubKeyNames().Any(n => n.Equals(providerClsid, StringComparison.OrdinalIgnoreCase))
                                    || policyKey.GetValueNames().Any(n => n.Equals(providerClsid, StringComparison.OrdinalIgnoreCase));

        // The same helper serves providers and filters, so our own CLSID is dropped from both
        // lists.
        report.OtherProviders = EnumerateProviders(hklm, providersPath);
        report.OtherFilters = EnumerateProviders(hklm, filtersPath);

        using (var winlogon = hklm.OpenSubKey(winlogonPath))
        {
            // Only the string "1" counts as enabled. A non-string value fails the as-cast and
            // reads as off.
            report.AutoAdminLogonEnabled = winlogon?.GetValue("AutoAdminLogon") as string == "1";
            report.DefaultUserName = winlogon?.GetValue("DefaultUserName") as string;
            report.DefaultDomainName = winlogon?.GetValue("DefaultDomainName") as string;
            // Only the presence of the DefaultPassword value name is recorded. The value itself is
            // never read.
            report.DefaultPasswordPresent = winlogon != null
                ? winlogon.GetValueNames().Contains("DefaultPassword", StringComparer.OrdinalIgnoreCase)
                : false;
        }

        // Probe the service the same way the CLI's other verbs do, but swallow the error if
        // it's down — the registry-only checks above should always report.
        try
        {
            // One 5-second token spans both requests, so the status and config round trips must
            // finish within 5 seconds together.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var statusResp = JsonNode.Parse(await SendAsync("get-status", cts.Token));
            var configResp = JsonNode.Parse(await SendAsync("show-config", cts.Token));

            // Reachability is decided by the status reply's ok flag alone. The status fields below
            // are read whether or not ok was true.
            report.AgentReachable = statusResp?["ok"]?.GetValue<bool>() == true;
            report.AgentStatus = statusResp?["data"]?["status"]?.GetValue<string>();
            report.EnrollmentProblem = statusResp?["data"]?["enrollmentProblem"]?.GetValue<string>();
            report.ConfigVersion = statusResp?["data"]?["configVersion"]?.GetValue<long?>();

            var cfgData = configResp?["data"];
            if (cfgData != null)
            {
                var cred = cfgData["credential"];
                if (cred != null)
                {
                    var type = cred["type"]?.GetValue<string>() ?? "-";
                    var username = cred["username"]?.GetValue<string>() ?? "-";
                    var domain = cred["domain"]?.GetValue<string>();
                    report.CredentialSource = string.IsNullOrEmpty(domain) ? $"{type}: {username}" : $"{type}: {domain}\\{username}";
                }
                report.LastRotatedAt = cfgData["lastRotatedAt"]?.GetValue<DateTimeOffset?>();
                bool licensed = cfgData["licensedForAutoLogon"]?.GetValue<bool>() ?? true;
                bool gateOpen = cfgData["licenseGateOpen"]?.GetValue<bool>() ?? licensed;
                // Uses the same defaults and precedence as PrintConfig, but with shorter labels.
                report.LicenseState = !licensed ? "NO SEAT" : !gateOpen ? "EXPIRED (offline fail-safe)" : "OK";

                if (report.AutoAdminLogonEnabled)
                {
                    // A native DefaultUserName matching our configured credential points to a
                    // leftover of ours rather than a foreign configuration.
                    var expectedUser = cred?["username"]?.GetValue<string>();
                    // Only the username is compared, case-insensitively. A different domain with
                    // the same name still counts as a match.
                    var probablyOurs = expectedUser is not null && report.DefaultUserName is not null &&
                                       string.Equals(expectedUser, report.DefaultUserName, StringComparison.OrdinalIgnoreCase);
                    report.AutoAdminLogonAttribution = probablyOurs
                        ? "matches our configured credential — likely a leftover from before this box used Autologon Manager; the native path bypasses our provider entirely and should probably be cleared"
                        : "does NOT match our configured credential — foreign/unexplained, investigate before assuming it's ours";
                }
            }
        }
        catch
        {
            // Any failure here, including a timeout or unparseable JSON, marks the agent
            // unreachable. Fields assigned before the failure keep their values.
            report.AgentReachable = false;
        }

        if (jsonOutput)
            Console.WriteLine(JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
        else
            PrintDiagReport(report);

        // Not registered takes precedence: a provider that is both unregistered and excluded
        // returns 4, not 5.
        if (!report.ProviderRegistered)
            return 4;
        if (report.ExcludedByGpo)
            return 5;

        return 0;
    }

    /// <summary>
    /// Returns one entry per subkey of keyPath except our own CLSID, and an empty list when the key
    /// is missing. Each name comes from the subkey's default value, or "(unnamed)" when that is
    /// absent or not a string.
    /// </summary>
    internal static List<ProviderEntry> EnumerateProviders(RegistryKey hklm, string keyPath)
    {
        var result = new List<ProviderEntry>();
        using var key = hklm.OpenSubKey(keyPath);
        if (key is null) return result;

        // Skip our own CLSID so "other providers registered" reflects genuine coexistence only.
        foreach (var sub in key.GetSubKeyNames().Where(n => !n.Equals("{5F9FEBE7-0E86-42D2-9467-CB814B38B3D4}", StringComparison.OrdinalIgnoreCase)))
        {
            using var subKey = key.OpenSubKey(sub);
            result.Add(new ProviderEntry { Clsid = sub, Name = subKey?.GetValue(null) as string ?? "(unnamed)" });
        }

        return result;
    }

    /// <summary>
    /// Prints the report as text. The agent details appear only when the probe found the agent
    /// reachable, and the AutoAdminLogon details only when that value was enabled.
    /// </summary>
    internal static void PrintDiagReport(DiagReport r)
    {
        Console.WriteLine("Syvanex Autologon Manager diagnostic report");
        Console.WriteLine("==============================");
        Console.WriteLine($"Generated (UTC) : {r.GeneratedAtUtc:o}");
        Console.WriteLine($"Host            : {r.Hostname}");
        Console.WriteLine($"OS              : {r.OsProductName} (build {r.OsBuild})");
        Console.WriteLine();
        Console.WriteLine($"Our CLSID       : {r.ProviderClsid}");
        Console.WriteLine($"Registered      : {(r.ProviderRegistered ? "YES" : "NO — provider will never be loaded by LogonUI")}");
        // Three cases are distinguished: no InprocServer32 path, a path whose file is missing, and
        // a path that exists.
        Console.WriteLine(r.ProviderDllPath != null
            ? $"DLL path        : {r.ProviderDllPath} ({(r.ProviderDllExistsOnDisk ? "exists" : "MISSING ON DISK")})"
            : "DLL path        : NOT FOUND (InprocServer32 missing)");
        Console.WriteLine($"Excluded by GPO : {(r.ExcludedByGpo ? "YES — the Exclude credential providers policy lists this provider; Windows may refuse to load it" : "no")}");
        Console.WriteLine();
        Console.WriteLine("Other credential providers registered on this box:");
        if (r.OtherProviders.Count == 0) Console.WriteLine("  (none)");
        foreach (var p in r.OtherProviders) Console.WriteLine($"  {p.Clsid}  {p.Name}");
        Console.WriteLine();
        Console.WriteLine("Credential provider filters registered on this box:");
        if (r.OtherFilters.Count == 0) Console.WriteLine("  (none)");
        foreach (var f in r.OtherFilters) Console.WriteLine($"  {f.Clsid}  {f.Name}");
        Console.WriteLine();
        Console.WriteLine($"Native AutoAdminLogon : {(r.AutoAdminLogonEnabled ? "ENABLED" : "off")}");
        if (r.AutoAdminLogonEnabled)
        {
            // Joins domain and user the same way PrintConfig does. The "(not set)" fallback is
            // reached only when both parts are empty or null.
            var effectiveUser = string.IsNullOrEmpty(r.DefaultDomainName) ? r.DefaultUserName : $"{r.DefaultDomainName}\\{r.DefaultUserName}";
            Console.WriteLine($"  DefaultUserName     : {effectiveUser ?? "(not set)"}");
            Console.WriteLine($"  DefaultPassword set : {r.DefaultPasswordPresent} (value never read)");
            // The attribution is null whenever the agent probe failed or returned no config data,
            // which this fallback reports as unknown.
            Console.WriteLine($"  Attribution         : {r.AutoAdminLogonAttribution ?? "unknown (agent unreachable)"}");
        }

        Console.WriteLine();
        Console.WriteLine($"Agent reachable : {r.AgentReachable}");
        if (r.AgentReachable)
        {
            Console.WriteLine($"Agent status    : {r.AgentStatus}");
            if (r.EnrollmentProblem != null)
                Console.WriteLine($"Enrollment      : {r.EnrollmentProblem}");
            Console.WriteLine($"Config version  : {r.ConfigVersion?.ToString() ?? "-"}");
            Console.WriteLine($"Credential      : {r.CredentialSource ?? "none configured"}");
            Console.WriteLine($"Last rotated    : {r.LastRotatedAt?.ToString("o") ?? "never"}");
            Console.WriteLine($"License         : {r.LicenseState ?? "-"}");
        }
        else
        {
            Console.WriteLine("  (SyvanexAutologonAgent service unreachable — is it running? sc query SyvanexAutologonAgent)");
        }
    }
}

/// <summary>
/// One registry subkey under a provider or filter list: its CLSID subkey name and its default-value
/// display name.
/// </summary>
internal sealed class ProviderEntry
{
    public string Clsid { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// Data filled by DiagAsync and consumed both by PrintDiagReport and by the JSON serializer.
/// Nullable members stay null when their source was absent or the agent was unreachable, and they
/// are dropped from JSON output. The two lists start empty, so printing never meets null.
/// </summary>
internal sealed class DiagReport
{
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public string Hostname { get; set; } = "";
    public string OsProductName { get; set; } = "";
    public string OsBuild { get; set; } = "";
    public string ProviderClsid { get; set; } = "";
    public bool ProviderRegistered { get; set; }
    public string? ProviderDllPath { get; set; }
    public bool ProviderDllExistsOnDisk { get; set; }
    public bool ExcludedByGpo { get; set; }
    public bool AutoAdminLogonEnabled { get; set; }
    public string? DefaultUserName { get; set; }
    public string? DefaultDomainName { get; set; }
    public bool DefaultPasswordPresent { get; set; }
    // Whether DefaultUserName matches our own configured username — a match means the native
    // path is (almost certainly) a leftover of ours, not something foreign.
    public string? AutoAdminLogonAttribution { get; set; }
    public bool AgentReachable { get; set; }
    public string? AgentStatus { get; set; }
    public string? EnrollmentProblem { get; set; }
    public long? ConfigVersion { get; set; }
    public string? CredentialSource { get; set; }
    public DateTimeOffset? LastRotatedAt { get; set; }
    public string? LicenseState { get; set; }
    public List<ProviderEntry> OtherProviders { get; set; } = new();
    public List<ProviderEntry> OtherFilters { get; set; } = new();
}
