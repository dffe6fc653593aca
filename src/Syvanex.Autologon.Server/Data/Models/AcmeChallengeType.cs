namespace Syvanex.Autologon.Server.Data.Models;

/// <summary>ACME challenge used to prove control of the domains.</summary>
public enum AcmeChallengeType
{
    Dns01,
    Http01,
}
