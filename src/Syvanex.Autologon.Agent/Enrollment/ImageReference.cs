using System.Security.Principal;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// The image-reference hold (installed with IMAGEPREP=1): the installer leaves
/// <c>image-reference.txt</c> in the data directory holding the reference machine's SID. While the
/// marker names this machine, enrolment waits; once sysprep has given the machine a new SID, the
/// marker no longer matches and this clone enrols as itself.
/// </summary>
public static class ImageReference
{
    public enum Decision
    {
        /// <summary>No marker: enrol normally.</summary>
        NotImaging,
        /// <summary>The marker names this machine: it is the image reference, hold enrolment.</summary>
        Reference,
        /// <summary>The marker names another SID: this machine was generalised, enrol it.</summary>
        Generalized,
        /// <summary>A marker whose content or this machine's SID could not be read: hold rather than guess.</summary>
        Undetermined,
    }

    public static Decision Evaluate(bool markerExists, string? markerContent, string? currentSid)
    {
        if (!markerExists) return Decision.NotImaging;
        var recorded = markerContent?.Trim();
        if (string.IsNullOrEmpty(recorded) || currentSid is null) return Decision.Undetermined;
        return string.Equals(recorded, currentSid, StringComparison.OrdinalIgnoreCase)
            ? Decision.Reference
            : Decision.Generalized;
    }

    /// <summary>
    /// This machine's own (account domain) SID, the one sysprep /generalize replaces; null when it
    /// cannot be read (and off Windows).
    /// </summary>
    public static string? CurrentMachineSid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The computer name resolves to the local account domain, whose SID is the machine SID.
            return new NTAccount(Environment.MachineName).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (SystemException)
        {
            return null;
        }
    }
}
