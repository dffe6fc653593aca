/*
 * Console page for viewing, uploading and removing the logo held by BrandingService. GET loads the
 * current snapshot and embeds the stored logo bytes as a base64 data URI, so no separate image
 * request is needed. Upload reads the posted file into memory, passes the bytes to SaveLogoAsync
 * and turns any ArgumentException it throws into a status message. Every POST redirects back to
 * the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Syvanex.Autologon.Server.Services;

namespace Syvanex.Autologon.Server.Pages.Settings;

[Authorize(Policy = "ConsoleAdmin")]
public class BrandingModel : PageModel
{
    private readonly BrandingService _branding;
    private readonly ILogger<BrandingModel> _log;

    public BrandingModel(BrandingService branding, ILogger<BrandingModel> log)
    {
        _branding = branding;
        _log = log;
        // Placeholder until OnGet loads the real snapshot; POSTs redirect without reading it.
        Branding = BrandingSnapshot.Default;
    }

    public BrandingSnapshot Branding { get; private set; }
    public string? LogoDataUri { get; private set; }

    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }
    [BindProperty] public IFormFile? LogoFile { get; set; }

    public void OnGet()
    {
        Branding = _branding.Snapshot;
        var bytes = _branding.ReadLogoBytes();
        // Null means no logo is stored, so LogoDataUri stays null; when bytes exist the data URI
        // is always labelled as PNG.
        if (bytes is not null)
            LogoDataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    public async Task<IActionResult> OnPostUploadAsync(CancellationToken ct)
    {
        if (LogoFile is null || LogoFile.Length == 0)
            return Fail("Choose a PNG file to upload.");
        // Server-side size guard.
        if (LogoFile.Length > 512 * 1024)
            return Fail("Logo rejected: Logo is too large (max 512 KB).");

        try
        {
            // The whole upload is buffered in memory because SaveLogoAsync takes a byte array.
            using var ms = new MemoryStream();
            await LogoFile.CopyToAsync(ms, ct);
            await _branding.SaveLogoAsync(ms.ToArray(), User.Identity?.Name, ct);

            _log.LogInformation("Branding: logo uploaded via console by {User}", User.Identity?.Name);
            StatusMessage = "Logo updated. Enrolled agents pick it up on their next check-in.";
            StatusIsError = false;
        }
        catch (ArgumentException ex)
        {
            // The exception's own message becomes the text shown to the user.
            return Fail("Logo rejected: " + ex.Message);
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRemoveAsync(CancellationToken ct)
    {
        await _branding.RemoveLogoAsync(User.Identity?.Name, ct);
        _log.LogInformation("Branding: logo removed via console by {User}", User.Identity?.Name);
        StatusMessage = "Logo removed. Enrolled agents will fall back to the default tile on their next check-in.";
        StatusIsError = false;
        return RedirectToPage();
    }

    private IActionResult Fail(string msg)
    {
        StatusMessage = msg;
        StatusIsError = true;
        return RedirectToPage();
    }
}
