namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>
/// Console role. Ordered from least to most privileged, so <c>Max()</c> over mapped roles picks
/// the highest; the name is what the role claim carries.
/// </summary>
public enum AdminRole
{
    Users,
    Admin,
}
