/*
 * Backs the console's add-device page, which has three entry points that share the state gathered
 * by LoadAsync. OnGetAsync loads that state and prefills the server address and agent port.
 * OnGetMsi streams the package file that the locator selects. OnPostXmlAsync validates the form,
 * takes either a pasted token or a newly minted one (stored only as a hash), and returns it inside
 * an enrollment XML file. Validation failures go through Fail, which stores a message in TempData
 * and redirects, so the follow-up GET reloads everything.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Pki;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Deploy;

/// <summary>
/// "Add device" — one place to get agent software onto a device. Two paths: download the agent
/// MSI and run it, or download an enrollment XML file for a mass rollout. A token is either
/// minted here for a chosen group or an existing one is pasted; either way it ends up inside the XML.
/// </summary>
[Authorize(Policy = "ConsoleUser")]
public class IndexModel : PageModel
{
    private readonly AutologonDbContext db;
    private readonly InternalCertificateAuthority ca;
    private readonly IConfiguration config;
    private readonly AgentPackageLocator packages;
    private readonly ServerSettingsService serverSettings;
    private readonly ILogger<IndexModel> logger;

    public IndexModel(AutologonDbContext db, InternalCertificateAuthority ca, IConfiguration config,
                      AgentPackageLocator packages, ServerSettingsService serverSettings,
                      ILogger<IndexModel> log)
    {
        this.db = db; this.ca = ca; this.config = config; this.packages = packages; this.serverSettings = serverSettings; logger = log;
    }

    public bool MsiAvailable { get; private set; }
    public string? MsiFileName { get; private set; }
    public long MsiSizeBytes { get; private set; }
    public Version? MsiVersion { get; private set; }
    /// <summary>Files in the packages folder that were ignored by the package scan.</summary>
    public IReadOnlyList<string> IgnoredPackages { get; private set; } = Array.Empty<string>();
    public string PackageDirectory => packages.PackageDirectory;

    public string CaThumbprint { get; private set; } = "";
    /// <summary>
    /// These defaults apply only until LoadAsync replaces them with the Agent:Port and
    /// Agent:EnrollPort configuration values.
    /// </summary>
    public int AgentPort { get; private set; } = 5300;
    public int EnrollPort { get; private set; } = 5301;
    public List<SelectListItem> GroupOptions { get; private set; } = new();

    [BindProperty] public XmlInput Input { get; set; } = new();

    /// <summary>
    /// TempData keeps these two values across the redirect issued by Fail, so the next GET can show
    /// the error.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
        var snap = serverSettings.Snapshot;
        // The address is prefilled from the settings snapshot and configuration; the user can
        // still edit it before posting.
        Input.ServerAddress = AgentAddress.Resolve(snap, config);
        Input.AgentPort = AgentPort;
    }

    /// <summary>Downloads the agent MSI selected from the packages folder.</summary>
    public IActionResult OnGetMsi()
    {
        var pkg = packages.Resolve();
        // A null result means no package is selected, so the handler answers 404 instead of
        // streaming a file.
        if (pkg is null)
            return NotFound();
        logger.LogInformation("Console: agent MSI {File} (version {Version}) downloaded by {User}",
            pkg.FileName, pkg.Version, User.Identity?.Name);
        return PhysicalFile(pkg.Path, "application/octet-stream", pkg.FileName);
    }

    /// <summary>Builds the enrollment XML with a freshly minted token (or an existing one,
    /// pasted in) for the chosen group.</summary>
    public async Task<IActionResult> OnPostXmlAsync(CancellationToken ct)
    {
        // This must run first, because the XML built below reads EnrollPort and CaThumbprint,
        // which LoadAsync populates.
        await LoadAsync(ct);

        var serverAddress = (Input.ServerAddress ?? "").Trim();
        if (string.IsNullOrEmpty(serverAddress))
            return Fail("Server address is required.");
        // The pattern rejects zero, negative values and anything above 65535, for example 70000.
        if (Input.AgentPort is < 1 or > 65535)
            return Fail("Agent port must be 1–65535.");

        string token;
        // Only "paste" (in any letter case) selects the pasted path; every other value, including
        // a missing one, falls through to minting.
        if (string.Equals(Input.TokenMode, "paste", StringComparison.OrdinalIgnoreCase))
        {
            token = (Input.PastedToken ?? "").Trim();
            if (string.IsNullOrEmpty(token))
                return Fail("Paste an enrollment token, or switch to auto-generate.");
        }
        else
        {
            // FindAsync returns null when no group has the posted id, which is reported as an
            // invalid choice.
            var group = await db.Groups.FindAsync([Input.GroupId], ct);
            if (group is null) return Fail("Select a valid target group to generate a token.");
            // These checks run before MintTokenAsync, so bad input never saves a token row.
            if (Input.CountCap < 1 || Input.ExpiryDays < 1)
                return Fail("Count cap and expiry must be at least 1.");
            token = await MintTokenAsync(group, ct);
            logger.LogInformation("Console: enrollment token auto-minted for group {Group} via deploy bundle by {User}",
                group.Name, User.Identity?.Name);
        }

        var xmlBytes = BuildEnrollmentXml(serverAddress, Input.AgentPort, EnrollPort, token, CaThumbprint);
        return File(xmlBytes, "application/xml", "autologon-enroll.xml");
    }

    private async Task<string> MintTokenAsync(Group group, CancellationToken ct)
    {
        // Thirty-two bytes encode to 44 Base64 characters ending in one '='. Trimming the padding
        // and replacing '+' and '/' leaves a 43-character URL-safe token.
        var bytes = RandomNumberGenerator.GetBytes(32);
        var plainToken = Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        // Only the lowercase hex SHA-256 of the token's UTF-8 bytes is stored; the plain token
        // exists only in the returned XML.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plainToken))).ToLowerInvariant();
        db.EnrollmentTokens.Add(new EnrollmentToken
        {
            Id = Guid.NewGuid(),
            TokenHash = hash,
            Description = "Auto-generated for agent bundle (" + group.Name + ")",
            CreatedAt = DateTimeOffset.UtcNow,
            Expiry = DateTimeOffset.UtcNow.AddDays(Input.ExpiryDays),
            EnrollmentCountCap = Input.CountCap,
            RemainingCount = Input.CountCap,
            RequireAdminApproval = false,
            TargetGroupId = group.Id
        });
        // The row is committed before the XML is returned, so the token is usable as soon as the
        // file is downloaded.
        await db.SaveChangesAsync(ct);
        return plainToken;
    }

    public static byte[] BuildEnrollmentXml(string serverAddress, int agentPort, int enrollPort, string token, string caThumbHex)
    {
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("SyvanexAutologonEnrollment", new XAttribute("version", "1"),
                new XElement("ServerAddress", serverAddress),
                new XElement("AgentPort", agentPort),
                new XElement("EnrollPort", enrollPort),
                new XElement("InstallToken", token),
                new XElement("CaThumbprint", "SHA256:" + caThumbHex)));
        using var ms = new MemoryStream();
        // Passing false to UTF8Encoding omits the byte-order mark, so the file starts directly
        // with the utf-8 declaration.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var w = XmlWriter.Create(ms, settings))
            doc.Save(w);
        // Disposing the writer in the using block flushes it, so the stream holds the complete
        // document before it is copied.
        return ms.ToArray();
    }

    private IActionResult Fail(string message)
    {
        StatusMessage = message; StatusIsError = true;
        // Redirecting to the page's own GET discards the posted Input; OnGetAsync fills the form
        // again from settings.
        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // The thumbprint is the lowercase hex SHA-256 of the CA certificate's raw DER bytes.
        CaThumbprint = Convert.ToHexString(SHA256.HashData(ca.CaCert.RawData)).ToLowerInvariant();
        AgentPort = config.GetValue("Agent:Port", 5300);
        EnrollPort = config.GetValue("Agent:EnrollPort", 5301);
        var scan = packages.Scan();
        IgnoredPackages = scan.Ignored;
        // When the scan selects no package, MsiAvailable keeps its false default and the MSI
        // details stay unset.
        if (scan.Selected is { } pkg)
        {
            MsiAvailable = true;
            MsiFileName = pkg.FileName;
            MsiSizeBytes = pkg.SizeBytes;
            MsiVersion = pkg.Version;
        }
        // Descending on IsDefault puts default groups first, then the rest by name. Each option
        // value is the group's Guid string, so it binds to GroupId.
        GroupOptions = await db.Groups.OrderByDescending(g => g.IsDefault).ThenBy(g => g.Name)
            .Select(g => new SelectListItem(g.Name, g.Id.ToString())).ToListAsync(ct);
    }

    public class XmlInput
    {
        public string ServerAddress { get; set; } = "";
        public int AgentPort { get; set; } = 5300;
        public string TokenMode { get; set; } = "generate";        // "generate" (default) | "paste"
        public string? PastedToken { get; set; }
        /// <summary>
        /// The defaults give a token that lasts two days and allows one enrollment.
        /// </summary>
        public int ExpiryDays { get; set; } = 2;
        public int CountCap { get; set; } = 1;
        public Guid GroupId { get; set; }
    }
}
