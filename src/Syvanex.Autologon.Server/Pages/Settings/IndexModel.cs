using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Syvanex.Autologon.Server.Pages.Settings;

// The Settings hub at /Settings. Each settings group is its own page under
// Settings/ with its own POST handler; this page sends the user on to the
// General settings page.
[Authorize(Policy = "ConsoleAdmin")]
public class IndexModel : PageModel
{
    public IActionResult OnGet() => RedirectToPage("General");
}
