/*
 * Page model whose GET handler flags, for the view, whether the signed-in user's role claim marks
 * them as an admin.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Syvanex.Autologon.Server.Pages.Help {
    public class IndexModel : PageModel {
        public bool IsAdmin { get; private set; }
        public void OnGet() {
            // The match is exact and case-sensitive, and a missing claim yields null, leaving
            // IsAdmin false.
            IsAdmin = User.FindFirstValue("autologon:role") == "Admin";
        }
    }
}
