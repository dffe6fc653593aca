/*
 * Backs the server settings page. A GET copies the stored server identity, certificate mode, ACME
 * view and admin token info into bindable properties. The form handlers validate their own fields,
 * write through a settings service and redirect with a TempData status message, while the Ajax
 * handlers answer with JSON. Identity changes can re-issue the self-signed certificate and can
 * flag that a restart is needed, which the restart handler schedules. Certificate and ACME
 * handlers update the live certificate holder or start a background issuance, and the token
 * handlers render the page directly so the plain token shows once.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;
using Syvanex.Autologon.Server.Services.Acme;

namespace Syvanex.Autologon.Server.Pages.Settings;

/// <summary>Server settings: server identity (External FQDN, HSTS, HTTP/HTTPS ports), the console /
/// agent endpoint certificate + its source mode (Self-signed / Manual / ACME), and the admin API
/// token.</summary>
[Authorize(Policy = "ConsoleAdmin")]
public class ServerModel : PageModel
{
    private readonly ServerSettingsService _serverSettings;
    private readonly ServiceRestarter _restarter;
    private readonly IConfiguration _config;
    private readonly AdminTokenService _tokens;
    private readonly ConsoleCertModeService _certMode;
    private readonly ConsoleCertificateProvider _certProvider;
    /// <summary>
    /// The certificate the endpoint is serving right now; handlers replace it with Swap or
    /// ReloadForCurrentMode after a certificate change so the change takes effect without a
    /// restart.
    /// </summary>
    private readonly ConsoleCertificateHolder _certHolder;
    private readonly AcmeSettingsService _acmeSettings;
    private readonly AcmeService _acme;
    /// <summary>
    /// Shared issuance state, read both to refuse a second concurrent request and to feed the
    /// status poller.
    /// </summary>
    private readonly AcmeProgressTracker _progress;
    private readonly ILogger<ServerModel> _log;

    public ServerModel(ServerSettingsService serverSettings,
        ServiceRestarter restarter, IConfiguration config,
        AdminTokenService tokens, ConsoleCertModeService certMode, ConsoleCertificateProvider certProvider,
        ConsoleCertificateHolder certHolder,
        AcmeSettingsService acmeSettings, AcmeService acme, AcmeProgressTracker progress,
        ILogger<ServerModel> log)
    {
        _serverSettings = serverSettings;
        _restarter = restarter;
        _config = config;
        _tokens = tokens;
        _certMode = certMode;
        _certProvider = certProvider;
        _certHolder = certHolder;
        _acmeSettings = acmeSettings;
        _acme = acme;
        _progress = progress;
        _log = log;
    }

    /// <summary>
    /// Starts as the default snapshot and is replaced by the stored one in LoadSync, so views
    /// rendered without loading see defaults.
    /// </summary>
    public ServerSettingsSnapshot Server { get; private set; } = ServerSettingsSnapshot.Default;
    public ConsoleCertMode CertMode { get; private set; }
    public bool RemotePushAllowed { get; private set; }
    /// <summary>
    /// Assigned only in LoadSync; every handler that returns Page() runs LoadAsync first, so it is
    /// set whenever the page renders.
    /// </summary>
    public AdminTokenInfo TokenInfo { get; private set; } = null!;
    public AcmeConfigView? Acme { get; private set; }
    public bool CanRestartService { get; private set; }
    /// <summary>Resolved agent target for the Test button (used when no host override is entered).</summary>
    public string DefaultAgentHost { get; private set; } = "";
    public string DefaultAgentHostSource { get; private set; } = "";

    /// <summary>The token, displayed exactly once (right after a reveal or rotate).</summary>
    public string? RevealedToken { get; private set; }
    public bool JustRotated { get; private set; }

    // ---- Server identity fields ---------------------------------------------------------------------
    /// <summary>External FQDN advertised to agents and the browser. Blank = the console stays host neutral.</summary>
    [BindProperty] public string? Fqdn { get; set; }
    [BindProperty] public bool PinToHostname { get; set; }
    [BindProperty] public bool HstsEnabled { get; set; }
    /// <summary>
    /// These initial values only apply before binding or loading; a GET overwrites them from the
    /// stored snapshot.
    /// </summary>
    [BindProperty] public int HstsMaxAgeDays { get; set; } = 365;
    [BindProperty] public int HttpPort { get; set; } = 80;
    [BindProperty] public int HttpsPort { get; set; } = 443;
    /// <summary>Restart the SyvanexAutologonServer service — makes the HSTS and port changes actually take effect.</summary>
    public IActionResult OnPostRestartServiceAsync()
    {
        // Answers 400 with a message the page can show instead of scheduling anything when the
        // host can't restart the service.
        if (!_restarter.CanRestart)
            return BadRequest(new { message =
                "Automatic restart is unavailable on this host. Restart the SyvanexAutologonServer service manually to apply the change." });

        var snap = _serverSettings.Snapshot;
        var host = string.IsNullOrWhiteSpace(snap.Fqdn) ? Request.Host.Host : snap.Fqdn;
        var url = snap.HttpsPort == 443 ? $"https://{host}" : $"https://{host}:{snap.HttpsPort}";
        _log.LogWarning("Console: service restart requested by {User}; console will return at {Url}.",
            User.Identity?.Name, url);
        // The 4-second delay matches delaySeconds in the JSON, giving this response time to reach
        // the browser before the service stops.
        _restarter.ScheduleRestart(TimeSpan.FromSeconds(4));
        return new JsonResult(new { url, delaySeconds = 4 });
    }

    /// <summary>
    /// Returns null when the ports are acceptable, otherwise the first error found: the range
    /// check, then equality, then the reserved ports in listed order. With the default config,
    /// HttpPort 5300 gives "Port 5300 is already used for the agent poll port".
    /// </summary>
    private string? ValidatePorts(int httpPort, int httpsPort)
    {
        if (httpPort is < 1 or > 65535 || httpsPort is < 1 or > 65535)
            return "Ports must be between 1 and 65535.";
        if (httpPort == httpsPort)
            return "The HTTP and HTTPS ports must be different.";
        // Reserved ports come from configuration with fallbacks 5300, 5301 and 5000, so a changed
        // agent or admin port is respected here.
        var reserved = new[]
        {
            ("the agent poll port", _config.GetValue("Agent:Port", 5300)),
            ("the agent enroll port", _config.GetValue("Agent:EnrollPort", 5301)),
            ("the admin API port", _config.GetValue("Admin:Port", 5000)),
        };
        foreach (var (what, port) in reserved)
            if (httpPort == port || httpsPort == port)
                return $"Port {port} is already used for {what} — choose a different port.";
        return null;
    }

    // ---- Certificate fields -------------------------------------------------------------------------
    /// <summary>"SelfSigned", "Manual", or "Acme" — the source of the server's endpoint certificate.</summary>
    [BindProperty] public string? Mode { get; set; }
    /// <summary>New certificate bundle to install in Manual mode (raw PFX/PKCS#12 bytes).</summary>
    [BindProperty] public IFormFile? PfxFile { get; set; }
    /// <summary>Password for the uploaded bundle — blank if it's unencrypted.</summary>
    [BindProperty] public string? PfxPassword { get; set; }

    // ---- ACME fields (bindings for the inline card) ------------------------------------------------
    [BindProperty] public AcmeForm Acme_ { get; set; } = new();

    /// <summary>
    /// TempData lets the message survive the redirect every form handler ends with, so it shows on
    /// the following GET.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostSaveServerAsync(CancellationToken ct)
    {
        // A blank FQDN is allowed and is stored as an empty string; only a non-blank value must
        // pass the hostname pattern.
        var fqdn = (Fqdn ?? "").Trim();
        if (fqdn.Length > 0 && !IsPlausibleHostname(fqdn))
            return Fail("Enter a valid hostname (e.g. console.example.com), or leave it blank.");
        if (PinToHostname && fqdn.Length == 0)
            return Fail("Set the Server FQDN before enabling hostname pinning — otherwise there's nothing to pin to.");
        if (PinToHostname && fqdn.StartsWith("*."))
            return Fail("Hostname pinning needs a specific hostname, not a wildcard like *.example.com.");
        // Values below 1 are raised to 1, so 0 or -30 are stored as 1 day.
        var hstsDays = Math.Max(1, HstsMaxAgeDays);

        var portError = ValidatePorts(HttpPort, HttpsPort);
        if (portError is not null)
            return Fail(portError);

        // Captured before saving so the FQDN, port and HSTS comparisons below measure what this
        // save actually changed.
        var before = _serverSettings.Snapshot;
        await _serverSettings.SaveAsync(fqdn, PinToHostname, HstsEnabled, hstsDays, HttpPort, HttpsPort,
            User.Identity?.Name, ct);
        _log.LogInformation(
            "Console: server settings updated by {User} (fqdn={Fqdn}, pin={Pin}, hsts={Hsts}, httpPort={Http}, httpsPort={Https})",
            User.Identity?.Name, fqdn.Length == 0 ? "(none)" : fqdn, PinToHostname, HstsEnabled, HttpPort, HttpsPort);

        // A changed External FQDN means the self-signed endpoint cert would otherwise keep serving
        // a name that no longer matches. Re-issue it right now when in self-signed mode.
        var certNote = "";
        // The FQDN comparison ignores case, so changing only letter case does not trigger a
        // reload.
        if (_certMode.Mode == ConsoleCertMode.SelfSigned &&
            !string.Equals(fqdn, before.Fqdn, StringComparison.OrdinalIgnoreCase))
        {
            var oldThumbprint = _certHolder.Current.Thumbprint;
            _certHolder.ReloadForCurrentMode();
            // The note is added only when the reload really produced a different certificate; a
            // reload that keeps the same thumbprint changes nothing visible.
            if (_certHolder.Current.Thumbprint != oldThumbprint)
            {
                certNote = $" The self-signed certificate was re-issued for {_certHolder.Current.GetNameInfo(X509NameType.SimpleName, false)}.";
                _log.LogInformation(
                    "Console: self-signed certificate re-issued after the External FQDN changed ({Old} -> {New})",
                    string.IsNullOrEmpty(before.Fqdn) ? "(none)" : before.Fqdn,
                    fqdn.Length == 0 ? "(none)" : fqdn);
            }
        }

        var portsChanged = HttpPort != before.HttpPort || HttpsPort != before.HttpsPort;
        // Uses the clamped day count, so submitting 0 when 1 is stored counts as unchanged.
        var hstsChanged = HstsEnabled != before.HstsEnabled || hstsDays != before.HstsMaxAgeDays;
        StatusMessage = "Server settings saved." + certNote +
            (hstsChanged || portsChanged
                ? " Some changes (HSTS and/or ports) need a service restart to take effect — see the button below."
                : "");
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSetModeAsync(CancellationToken ct)
    {
        // Mode names are matched case-insensitively, so "acme" and "Acme" both select ACME.
        if (!Enum.TryParse<ConsoleCertMode>(Mode, ignoreCase: true, out var mode))
            return Fail("Unknown certificate mode.");
        await _certMode.SetModeAsync(mode, User.Identity?.Name, ct);
        _certHolder.ReloadForCurrentMode();   // switching modes swaps which cert the endpoint serves
        _log.LogInformation("Console: certificate mode set to {Mode} by {User}", mode, User.Identity?.Name);
        StatusMessage = mode switch
        {
            ConsoleCertMode.Manual => "Mode is now Manual — remote push and PFX upload are enabled.",
            ConsoleCertMode.Acme => "Mode is now built-in ACME. Configure the DNS provider below, then Request certificate.",
            _ => "Mode is now Self-signed.",
        };
        StatusIsError = false;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRegenerateAsync(CancellationToken ct)
    {
        // A new self-signed certificate is generated whatever the mode, but it only replaces the
        // live certificate while the mode is SelfSigned.
        var cert = _certProvider.RegenerateSelfSigned();
        if (_certMode.Mode == ConsoleCertMode.SelfSigned)
            _certHolder.Swap(cert);
        _log.LogInformation("Console: self-signed certificate regenerated by {User}", User.Identity?.Name);
        StatusMessage = $"Regenerated self-signed certificate (expires {DisplayHelpers.Date(cert.Leaf.NotAfter)}).";
        StatusIsError = false;
        await Task.CompletedTask;   // keeps the handler async for signature parity with the other
        return RedirectToPage();    // certificate handlers; the cert op itself above is synchronous
    }

    public async Task<IActionResult> OnPostUploadPfxAsync(CancellationToken ct)
    {
        // Upload rides on the same permission as remote push, which the mode message ties to
        // Manual mode.
        if (!_certMode.AllowsRemotePush)
            return Fail("Certificate upload is only available in Manual mode.");
        if (PfxFile is null || PfxFile.Length == 0)
            return Fail("Choose a PFX/PKCS#12 file to upload.");
        // The limit is 256 × 1024 = 262,144 bytes.
        if (PfxFile.Length > 256 * 1024)
            return Fail("PFX file is too large (max 256 KB for a certificate bundle).");

        try
        {
            // The whole upload is buffered in memory because the provider takes the bundle as a
            // byte array.
            using var ms = new MemoryStream();
            await PfxFile.CopyToAsync(ms, ct);
            // An empty password is passed as null, for bundles that aren't encrypted.
            var cert = _certProvider.InstallPushedCertificate(ms.ToArray(),
                string.IsNullOrEmpty(PfxPassword) ? null : PfxPassword);
            _certHolder.Swap(cert);
            _log.LogInformation("Console: PFX uploaded via console by {User}: subject={Subject}",
                User.Identity?.Name, cert.Leaf.Subject);
            StatusMessage =
                $"Certificate installed — {cert.Leaf.Subject} (expires {DisplayHelpers.Date(cert.Leaf.NotAfter)}). Existing browser connections may need a refresh.";
            StatusIsError = false;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            return Fail("Certificate rejected: " + ex.Message);
        }

        return RedirectToPage();
    }

    // ---- ACME -----------------------------------------------------------------------------------------

    public async Task<IActionResult> OnPostSaveAcmeAsync(CancellationToken ct)
    {
        // ACME issues *for* the server identity, so it needs an FQDN to issue for — it's the hostname
        // the certificate is requested and validated against.
        var fqdn = (Fqdn ?? _serverSettings.Snapshot.Fqdn ?? "").Trim();
        if (fqdn.Length == 0)
            return Fail("Set the Server FQDN above before saving ACME settings — that's the domain the certificate is issued for.");
        if (!IsPlausibleHostname(fqdn))
            return Fail("Enter a valid hostname (e.g. console.example.com) for the Server FQDN.");
        // Uses the stored pinning flag, since this form does not post PinToHostname.
        if (_serverSettings.Snapshot.PinToHostname && fqdn.StartsWith("*."))
            return Fail("Hostname pinning needs a specific hostname, not a wildcard like *.example.com.");
        if (Acme_.ChallengeType == AcmeChallengeType.Http01 && fqdn.StartsWith("*.", StringComparison.Ordinal))
            return Fail("HTTP-01 can't issue a wildcard certificate — switch to DNS-01, or change the Server FQDN above.");

        // HTTP-01 specifically is served only by the plain HTTP listener, and Let's Encrypt always
        // validates HTTP-01 on port 80 — so it needs the HTTP port set to 80 in Settings → Server.
        var snap = _serverSettings.Snapshot;
        // Checks the stored HTTP port rather than the bound one, so a port changed in the form but
        // not yet saved does not count here.
        if (Acme_.ChallengeType == AcmeChallengeType.Http01 && snap.HttpPort != 80)
            return Fail($"HTTP-01 requires the HTTP port to be 80 (it's currently {snap.HttpPort}) — Let's Encrypt always validates HTTP-01 on port 80. Change it above, or use DNS-01 instead.");

        // Persists the FQDN used for ACME while keeping every other stored server setting, and
        // does so before the ACME settings are saved.
        await _serverSettings.SaveAsync(fqdn, snap.PinToHostname, snap.HstsEnabled,
            snap.HstsMaxAgeDays, snap.HttpPort, snap.HttpsPort, User.Identity?.Name, ct);

        // Secret is passed as posted; LoadAsync never fills it back into the form.
        var input = new AcmeConfigInput(
            Acme_.Email, fqdn, Acme_.UseStaging,
            Acme_.ChallengeType, Acme_.Provider,
            Acme_.CfZoneId, Acme_.AwsAccessKeyId,
            Acme_.AwsRegion, Acme_.AwsHostedZoneId,
            Acme_.AzTenantId, Acme_.AzClientId,
            Acme_.AzSubscriptionId, Acme_.AzResourceGroup,
            Acme_.AzZoneName, Acme_.Secret);

        await _acmeSettings.SaveAsync(input, User.Identity?.Name, ct);
        StatusMessage = "ACME settings saved.";
        StatusIsError = false;
        return RedirectToPage();
    }

    /// <summary>Round-trip DNS test from the server: auth + zone lookup + create/delete a throwaway
    /// record. Returns {ok,message} JSON for the settings card.</summary>
    public async Task<IActionResult> OnPostTestDnsProviderInlineAsync(CancellationToken ct)
    {
        // Returns JSON for the inline card, with the same prefixes as the redirecting variant
        // below.
        var (ok, message) = await _acme.TestDnsProviderAsync(ct);
        return new JsonResult(new
        {
            ok,
            message = ok ? $"DNS provider test passed — {message}" : $"DNS provider test failed: {message}",
        });
    }

    /// <summary>Round-trip DNS test from the server: auth + zone lookup + create/delete a throwaway
    /// record. POST + status message.</summary>
    public async Task<IActionResult> OnPostTestDnsProviderAsync(CancellationToken ct)
    {
        var (ok, message) = await _acme.TestDnsProviderAsync(ct);
        StatusMessage = ok ? $"DNS provider test passed — {message}" : $"DNS provider test failed: {message}";
        StatusIsError = !ok;
        return RedirectToPage();
    }

    /// <summary>Ajax: kicks off a live issuance in the background (this page's progress overlay tracks
    /// it — the whole thing runs on the server, so it keeps going even if the browser tab is closed).</summary>
    public IActionResult OnPostRequestAcmeAsync()
    {
        // Answers busy instead of starting another issuance while one is tracked as running.
        if (_progress.Current.InProgress)
            return new JsonResult(new { ok = false, busy = true });

        // The task is not awaited and gets CancellationToken.None, so the issuance is not
        // cancelled when this request ends or the tab closes.
        _ = _acme.IssueAsync(CancellationToken.None);
        return new JsonResult(new { ok = true });
    }

    /// <summary>Ajax poller for the issuance overlay: live phase/message plus the latest stored
    /// result (success timestamp / error) so the page can swap in real values the moment it finishes.</summary>
    public async Task<IActionResult> OnGetAcmeStatusAsync(CancellationToken ct)
    {
        var state = _progress.Current;
        // The view can be null, in which case lastIssued, certExpires and lastError are sent
        // without stored values.
        var view = await _acmeSettings.GetViewAsync(ct);
        return new JsonResult(new
        {
            inProgress = state.InProgress,
            phase = state.Phase,
            succeeded = state.Succeeded,
            message = state.Message,
            lastIssued = DisplayHelpers.DateTime(view?.LastIssuedAtUtc),
            certExpires = DisplayHelpers.DateTime(view?.CertNotAfterUtc),
            lastError = view?.LastError,
        });
    }

    // ---- Admin token fields ---------------------------------------------------------------------

    public async Task<IActionResult> OnPostRevealAsync(CancellationToken ct)
    {
        // Loaded first so the full page can render alongside the token.
        await LoadAsync(ct);
        RevealedToken = _tokens.Reveal();
        _log.LogInformation("Admin API token revealed in console by {User}", User.Identity?.Name);
        return Page();
    }

    public async Task<IActionResult> OnPostRotateAsync(CancellationToken ct)
    {
        // The rotated value is shown once through RevealedToken; LoadAsync runs afterwards so
        // TokenInfo reflects the new token.
        var fresh = await _tokens.RotateAsync(User.Identity?.Name, ct);
        RevealedToken = fresh;
        JustRotated = true;
        await LoadAsync(ct);
        StatusMessage = "Admin API token rotated. Update any integrations (e.g. CertOps) with the new token — the old one no longer works.";
        StatusIsError = false;
        return Page();
    }

    /// <summary>
    /// Redirects instead of re-rendering, so bound input is dropped and the next GET reloads the
    /// stored values.
    /// </summary>
    private IActionResult Fail(string msg)
    {
        StatusMessage = msg;
        StatusIsError = true;
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        LoadSync();
        // When no ACME configuration exists the view is null and the bound form keeps its
        // defaults.
        Acme = await _acmeSettings.GetViewAsync(ct);
        if (Acme is not null)
        {
            // Every form field except Secret is copied from the view, so the secret field renders
            // empty.
            Acme_ = new AcmeForm
            {
                Email = Acme.Email,
                UseStaging = Acme.UseStaging,
                ChallengeType = Acme.ChallengeType,
                Provider = Acme.Provider,
                CfZoneId = Acme.CfZoneId,
                AwsAccessKeyId = Acme.AwsAccessKeyId,
                AwsRegion = Acme.AwsRegion,
                AwsHostedZoneId = Acme.AwsHostedZoneId,
                AzTenantId = Acme.AzTenantId,
                AzClientId = Acme.AzClientId,
                AzSubscriptionId = Acme.AzSubscriptionId,
                AzResourceGroup = Acme.AzResourceGroup,
                AzZoneName = Acme.AzZoneName,
            };
        }
    }

    private void LoadSync()
    {
        Server = _serverSettings.Snapshot;
        Fqdn = Server.Fqdn;
        // Passes a copy of the snapshot with Fqdn cleared, which the record with-expression makes
        // without changing Server.
        DefaultAgentHost = AgentAddress.Resolve(Server with { Fqdn = "" }, _config);
        DefaultAgentHostSource = AgentAddress.Source(Server with { Fqdn = "" }, _config);
        PinToHostname = Server.PinToHostname;
        HstsEnabled = Server.HstsEnabled;
        HstsMaxAgeDays = Server.HstsMaxAgeDays;
        HttpPort = Server.HttpPort;
        HttpsPort = Server.HttpsPort;
        CanRestartService = _restarter.CanRestart;
        CertMode = _certMode.Mode;
        RemotePushAllowed = _certMode.AllowsRemotePush;
        // Mirrors the current mode as the string the mode selector posts back.
        Mode = CertMode.ToString();
        TokenInfo = _tokens.GetInfo();
    }

    /// <summary>
    /// Needs at least one dotted label and a final label of two or more letters, with an optional
    /// leading "*."; console.example.com and *.example.com match, while localhost and bare IPv4
    /// addresses don't. Each label runs 1 to 63 characters and can't start or end with a hyphen.
    /// </summary>
    private static bool IsPlausibleHostname(string value) =>
        Regex.IsMatch(value, @"^(\*\.)?([a-zA-Z0-9]([a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\.)+[a-zA-Z]{2,}$");

    /// <summary>
    /// Sub-binding for the ACME fields so they can be POSTed as a group, separately from the
    /// Mode / PFX fields above.
    /// </summary>
    public class AcmeForm
    {
        public string Email { get; set; } = "";

        public bool UseStaging { get; set; }

        /// <summary>
        /// HTTP-01 triggers the wildcard and port-80 checks in OnPostSaveAcmeAsync.
        /// </summary>
        public AcmeChallengeType ChallengeType { get; set; }

        public AcmeDnsProvider Provider { get; set; }

        public string? CfZoneId { get; set; }
        public string? AwsAccessKeyId { get; set; }
        public string? AwsRegion { get; set; }
        public string? AwsHostedZoneId { get; set; }
        public string? AzTenantId { get; set; }
        public string? AzClientId { get; set; }
        public string? AzSubscriptionId { get; set; }
        public string? AzResourceGroup { get; set; }
        public string? AzZoneName { get; set; }

        /// <summary>
        /// Only read when saving; since LoadAsync never sets it, it is blank whenever the page
        /// renders from stored settings.
        /// </summary>
        public string? Secret { get; set; }
    }
}
