using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Syvanex.Autologon.Server.Pages.Account;

/// <summary>
/// Where the cookie scheme sends a signed-in user whom a policy refuses (a Users account on an
/// admin page), and where a refused SSO sign-in lands. Anonymous, so it never loops to sign-in.
/// </summary>
public class AccessDeniedModel : PageModel
{
    public void OnGet()
    {
    }
}
