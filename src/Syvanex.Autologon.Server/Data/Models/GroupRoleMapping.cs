namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>One row per IdP group claim value that grants an admin role.</summary>
public class GroupRoleMapping
{
    public Guid Id { get; set; }

    /// <summary>The exact string of the IdP group claim.</summary>
    public string IdpGroup { get; set; } = "";

    /// <summary>
    /// Nullable, so a mapping can exist without being tied to a provider.
    /// </summary>
    public Guid? ProviderId { get; set; }

    /// <summary>
    /// Role granted when a signed-in user's group claim equals IdpGroup exactly, so case and
    /// whitespace must match the provider's value.
    /// </summary>
    public AdminRole Role { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
