/*
 * Renders the license banner by fetching the license status from LicenseService, cancelled if the
 * request aborts, and passing it as the model to the component's default view.
 */
using Microsoft.AspNetCore.Mvc;
using Syvanex.Autologon.Server.Licensing;

namespace Syvanex.Autologon.Server.ViewComponents;

public class LicenseBannerViewComponent : ViewComponent
{
    private readonly LicenseService _licenseService;

    public LicenseBannerViewComponent(LicenseService licenseService)
        => _licenseService = licenseService;

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var status = await _licenseService.GetStatusAsync(HttpContext.RequestAborted);
        return View(status);
    }
}
