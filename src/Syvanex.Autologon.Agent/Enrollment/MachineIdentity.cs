using System.Management;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// Who this machine is: the hardware fingerprint reported at every poll (the server pins the first
/// and flags a different one as a possible clone) and the check of the machine SID recorded at
/// enrolment against the current one (a changed SID means the disk was generalised into a copy).
/// </summary>
public static class MachineIdentity
{
    public enum EnrolledSidCheck
    {
        /// <summary>Same machine.</summary>
        Match,
        /// <summary>No SID was recorded yet and the current one is known: record it.</summary>
        Record,
        /// <summary>The recorded SID differs from the current one: this is a generalised copy.</summary>
        Changed,
        /// <summary>The current SID cannot be read: nothing can be concluded.</summary>
        Unknown,
    }

    public static EnrolledSidCheck CheckEnrolledSid(string? recordedSid, string? currentSid)
    {
        if (currentSid is null) return EnrolledSidCheck.Unknown;
        if (recordedSid is null) return EnrolledSidCheck.Record;
        return string.Equals(recordedSid, currentSid, StringComparison.OrdinalIgnoreCase)
            ? EnrolledSidCheck.Match
            : EnrolledSidCheck.Changed;
    }

    /// <summary>
    /// The SMBIOS system UUID (Win32_ComputerSystemProduct), which follows the motherboard or the
    /// VM; null when it cannot be read (and off Windows), which the server treats as not reported.
    /// </summary>
    public static string? Fingerprint()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    if (item["UUID"] is string uuid && uuid.Length > 0) return uuid.Trim();
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
