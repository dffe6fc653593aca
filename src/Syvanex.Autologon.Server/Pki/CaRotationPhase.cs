namespace Syvanex.Autologon.Server.Pki;

/// <summary>Phase of a root-CA rotation: no successor (Stable), successor introduced but not
/// active (Introduced), successor active while the previous CA is still trusted (Overlap).</summary>
public enum CaRotationPhase
{
    Stable,
    Introduced,
    Overlap,
}
