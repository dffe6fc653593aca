namespace Syvanex.Autologon.Server.Licensing;

/// <summary>Effective licence tier: Free (5 seats), Grace (expired, 30 days at full capacity), Pro.</summary>
public enum LicenseTier
{
    Free,
    Grace,
    Pro,
}
