/*
 * Backs the page for adding or editing one SSO provider. A GET with an id fills the form from the
 * stored provider; without one the form keeps its defaults. Save hands the form to the settings
 * service, stores any typed mapping rows for a new provider, and redirects with a status message
 * kept in TempData. Test, and Save when validation fails, re-render the same page without saving.
 * Add and delete mapping act on the provider id from the route. Values that are not posted back,
 * the stored-secret flag and the mapping list, are re-read by LoadAsync before every render.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Syvanex.Autologon.Server.Data;
using Syvanex.Autologon.Server.Data.Models;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings.Authentication;

/// <summary>
/// Add or edit one SSO provider: the provider form, a discovery test against the entered
/// authority, and the provider's IdP group → role mappings (typed in rows while creating, added
/// and removed one by one once the provider exists).
/// </summary>
[Authorize(Policy = "ConsoleAdmin")]
public class EditModel(
    SsoSettingsService sso, AutologonDbContext db, IHttpClientFactory httpClients, ILogger<EditModel> log)
    : PageModel
{
    [BindProperty] public ProviderForm Input { get; set; } = new();

    /// <summary>Mapping rows typed on the Add form, created together with the provider.</summary>
    [BindProperty] public List<PendingMapping> PendingMappings { get; set; } = new();

    /// <summary>
    /// Bound only by the add-mapping handler, which maps one IdP group of an existing provider at a
    /// time.
    /// </summary>
    [BindProperty] public string? NewIdpGroup { get; set; }
    [BindProperty] public AdminRole NewRole { get; set; } = AdminRole.Users;

    /// <summary>
    /// Follows the posted Input.Id, so a form that posts its Id back stays in edit mode after a
    /// failed Save or a Test.
    /// </summary>
    public bool IsEdit => Input.Id is not null;
    /// <summary>
    /// Set only by LoadAsync: true when the stored provider holds a protected client secret of
    /// non-zero length. The secret itself is never put back on the form.
    /// </summary>
    public bool HasSecret { get; private set; }
    public List<GroupRoleMapping> Mappings { get; private set; } = new();

    public string? ErrorMessage { get; private set; }
    public string? TestResult { get; private set; }
    public bool TestIsError { get; private set; }

    /// <summary>
    /// TempData keeps the message across the redirect that Save, AddMapping and DeleteMapping
    /// return.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    /// <summary>
    /// With no id, LoadAsync returns at once because Input.Id is null, so HasSecret stays false and
    /// Mappings stays empty.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(Guid? id, CancellationToken ct)
    {
        if (id is { } pid)
        {
            var row = await sso.GetAsync(pid, ct);
            if (row is null) return NotFound();
            Input = ProviderForm.From(row);
        }
        await LoadAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        // Taken before the save. Only a new provider stores PendingMappings; an existing
        // provider's mappings are changed only through AddMapping and DeleteMapping.
        var isNew = Input.Id is null;
        Guid id;
        try
        {
            id = await sso.SaveProviderAsync(Input.ToInput(), User.Identity?.Name, ct);
        }
        catch (SsoProviderValidationException ex)
        {
            // Only the service's validation exception is turned into a message on the page, and
            // then no mapping rows are stored. Any other exception propagates.
            ErrorMessage = ex.Message;
            await LoadAsync(ct);
            return Page();
        }

        if (isNew)
        {
            // Blank rows and repeats of a value already added are skipped (one mapping per group per
            // provider).
            var seen = new HashSet<string>();
            foreach (var m in PendingMappings)
            {
                var group = (m.IdpGroup ?? "").Trim();
                // The HashSet uses the default ordinal, case-sensitive comparer on trimmed values.
                // "Admins" and " Admins " are one group and the second is skipped, while "admins"
                // is added separately.
                if (group.Length == 0 || !seen.Add(group)) continue;
                db.GroupRoleMappings.Add(new GroupRoleMapping
                {
                    Id = Guid.NewGuid(), IdpGroup = group, ProviderId = id, Role = m.Role,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
            }
            // Each row points at the id the save returned. The rows are written in a second
            // SaveChanges, after the provider has been saved.
            await db.SaveChangesAsync(ct);
        }

        log.LogInformation("Console: SSO provider {Id} saved by {User}", id, User.Identity?.Name);
        StatusMessage = "Provider saved.";
        StatusIsError = false;
        // Redirecting with the id lets the following GET load the saved provider into the form.
        return RedirectToPage(new { id });
    }

    /// <summary>Fetches the OIDC discovery document for the authority (or metadata address) on the form.</summary>
    public async Task<IActionResult> OnPostTestAsync(CancellationToken ct)
    {
        // A metadata address, when one is given, wins. Otherwise trailing slashes are trimmed from
        // the authority and the well-known path is appended: an authority ending "/tenant/"
        // becomes ".../tenant/.well-known/openid-configuration".
        var url = !string.IsNullOrWhiteSpace(Input.MetadataAddress)
            ? Input.MetadataAddress.Trim()
            : (Input.Authority ?? "").Trim().TrimEnd('/') + "/.well-known/openid-configuration";
        try
        {
            var http = httpClients.CreateClient();
            // When the 15-second timeout runs out, HttpClient throws TaskCanceledException, which
            // is reported as a failed discovery.
            http.Timeout = TimeSpan.FromSeconds(15);
            using var resp = await http.GetAsync(url, ct);
            // A non-success status throws HttpRequestException, so the attempt is reported as
            // failed.
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A field that is absent or not a JSON string shows as "(missing)". A partial
            // discovery document still counts as a success.
            string Field(string name) =>
                doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "(missing)";
            TestResult = $"Discovery succeeded: {url}\n" +
                         $"issuer: {Field("issuer")}\n" +
                         $"authorization_endpoint: {Field("authorization_endpoint")}\n" +
                         $"token_endpoint: {Field("token_endpoint")}\n" +
                         $"jwks_uri: {Field("jwks_uri")}";
            TestIsError = false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or InvalidOperationException or UriFormatException)
        {
            TestResult = $"Discovery failed: {url}\n{ex.Message}";
            TestIsError = true;
        }

        // The typed form values stay on the page unsaved. LoadAsync refills only the stored secret
        // flag and the mapping list.
        await LoadAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostAddMappingAsync(Guid id, CancellationToken ct)
    {
        var row = await sso.GetAsync(id, ct);
        // A provider id that matches no stored provider returns 404 before any mapping is written.
        if (row is null) return NotFound();

        var group = (NewIdpGroup ?? "").Trim();
        if (group.Length == 0)
        {
            StatusMessage = "Enter a group value.";
            StatusIsError = true;
        }
        else if (await db.GroupRoleMappings.AnyAsync(m => m.ProviderId == id && m.IdpGroup == group, ct))
        {
            StatusMessage = $"'{group}' is already mapped for this provider.";
            StatusIsError = true;
        }
        else
        {
            db.GroupRoleMappings.Add(new GroupRoleMapping
            {
                Id = Guid.NewGuid(), IdpGroup = group, ProviderId = id, Role = NewRole,
                CreatedAt = DateTimeOffset.UtcNow,
            });
            await db.SaveChangesAsync(ct);
            log.LogInformation("Console: role mapping {Group} -> {Role} added to provider {Id} by {User}",
                group, NewRole, id, User.Identity?.Name);
            StatusMessage = $"Mapping added: {group} → {NewRole}.";
            StatusIsError = false;
        }
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// The lookup needs both the mapping id and the route's provider id, so the id of a mapping
    /// that belongs to another provider finds nothing.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteMappingAsync(Guid id, Guid mappingId, CancellationToken ct)
    {
        var mapping = await db.GroupRoleMappings.FirstOrDefaultAsync(m => m.Id == mappingId && m.ProviderId == id, ct);
        if (mapping is not null)
        {
            db.GroupRoleMappings.Remove(mapping);
            await db.SaveChangesAsync(ct);
            log.LogInformation("Console: role mapping {Group} removed from provider {Id} by {User}",
                mapping.IdpGroup, id, User.Identity?.Name);
        }
        // The same status is set whether or not a row was found.
        StatusMessage = "Mapping deleted.";
        StatusIsError = false;
        return RedirectToPage(new { id });
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        if (Input.Id is not { } id) return;
        var row = await sso.GetAsync(id, ct);
        // False when the stored provider no longer exists.
        HasSecret = row is not null && row.ClientSecretProtected.Length > 0;
        Mappings = await db.GroupRoleMappings.AsNoTracking()
            .Where(m => m.ProviderId == id)
            .OrderBy(m => m.IdpGroup)
            .ToListAsync(ct);
    }

    /// <summary>
    /// One row typed on the Add form. Its Role defaults to Users when the form leaves it unset.
    /// </summary>
    public sealed class PendingMapping
    {
        public string? IdpGroup { get; set; }
        public AdminRole Role { get; set; } = AdminRole.Users;
    }

    /// <summary>The provider form's fields, as posted under <c>Input.*</c>.</summary>
    public sealed class ProviderForm
    {
        public Guid? Id { get; set; }
        public SsoProvider Provider { get; set; } = SsoProvider.Okta;
        public string? DisplayName { get; set; }
        public string? Authority { get; set; }
        public string? MetadataAddress { get; set; }
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public bool ClearClientSecret { get; set; }
        public string Scopes { get; set; } = "openid profile email";
        public string CallbackPath { get; set; } = "/signin-oidc";
        public string SignedOutCallbackPath { get; set; } = "/signout-callback-oidc";
        public string? AcrValues { get; set; }
        public bool RequireMfa { get; set; }
        public bool UserLifecycleEnabled { get; set; }
        public int DisableAfterInactiveDays { get; set; } = 90;
        public int DeleteAfterDisabledDays { get; set; } = 30;
        public string? UpnClaim { get; set; }
        public string? EmailClaim { get; set; }
        public string? DisplayNameClaim { get; set; }
        public string? GroupsClaim { get; set; }
        public AdminRole? DefaultRole { get; set; }

        /// <summary>
        /// The client secret is not copied, so the field starts empty and ClearClientSecret starts
        /// false. HasSecret tells the page that a secret is stored.
        /// </summary>
        public static ProviderForm From(SsoProviderConfig p) => new()
        {
            Id = p.Id, Provider = p.Provider, DisplayName = p.DisplayName, Authority = p.Authority,
            MetadataAddress = p.MetadataAddress, ClientId = p.ClientId, Scopes = p.Scopes,
            CallbackPath = p.CallbackPath, SignedOutCallbackPath = p.SignedOutCallbackPath,
            AcrValues = p.AcrValues, RequireMfa = p.RequireMfa, UserLifecycleEnabled = p.UserLifecycleEnabled,
            DisableAfterInactiveDays = p.DisableAfterInactiveDays, DeleteAfterDisabledDays = p.DeleteAfterDisabledDays,
            UpnClaim = p.UpnClaim, EmailClaim = p.EmailClaim, DisplayNameClaim = p.DisplayNameClaim,
            GroupsClaim = p.GroupsClaim, DefaultRole = p.DefaultRole,
        };

        /// <summary>
        /// Null text fields become empty strings. DefaultRole stays nullable and a null Id stays
        /// null.
        /// </summary>
        public SsoProviderInput ToInput() => new(
            Id, Provider, DisplayName ?? "", Authority ?? "", MetadataAddress ?? "", ClientId ?? "",
            ClientSecret ?? "", ClearClientSecret, Scopes ?? "", CallbackPath ?? "", SignedOutCallbackPath ?? "",
            AcrValues ?? "", RequireMfa, UserLifecycleEnabled, DisableAfterInactiveDays, DeleteAfterDisabledDays,
            UpnClaim ?? "", EmailClaim ?? "", DisplayNameClaim ?? "", GroupsClaim ?? "", DefaultRole);
    }
}
