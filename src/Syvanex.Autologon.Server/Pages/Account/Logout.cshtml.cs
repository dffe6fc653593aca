using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Syvanex.Autologon.Server.Pages.Account;

/// <summary>
/// Signs the console out. Works for both SSO and local sign-ins by clearing
/// the console cookie.
/// </summary>
public class LogoutModel : PageModel
{
  public void OnGet()
  {
  }

  public async Task<IActionResult> OnPostAsync()
  {
    // Only the console cookie is cleared; any session held at the SSO provider is left untouched.
    await HttpContext.SignOutAsync("ConsoleCookie");
    // Sign-out is POST-only; the GET handler just renders the page.
    return RedirectToPage("/Account/Login");
  }
}
