/*
 * Checks the enrolment handoff and the machine-identity decisions, each through the static or
 * fakeable entry point the agent uses. One test writes the Deploy page's enrolment XML and reads
 * it back with EnrollmentXml, so the two sides must agree on every field and on the CA pin format.
 * The theories pin the decision tables for the Kerberos authorization, the image-reference marker
 * and the recorded machine SID.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Agent.Enrollment;
using Syvanex.Autologon.Agent.Security;
using Syvanex.Autologon.Server.Pages.Deploy;

namespace Syvanex.Autologon.Agent.Tests;

public class EnrollmentTests
{
    [Fact]
    public void The_enrolment_file_the_servers_Deploy_page_builds_is_read_with_the_pin_the_agent_compares()
    {
        using var dir = new TempDataDir();
        using var key = RSA.Create(2048);
        using var ca = new CertificateRequest("CN=Autologon Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // As the Deploy page's LoadAsync takes it: SHA-256 over the CA's DER bytes, lower-case hex.
        var caHex = Convert.ToHexString(SHA256.HashData(ca.RawData)).ToLowerInvariant();
        var path = Path.Combine(dir.Path, "autologon-enroll.xml");
        // The file is written by the server's own builder and read by the agent's own parser, so a
        // format change on either side fails here.
        File.WriteAllBytes(path, IndexModel.BuildEnrollmentXml("autologon.example.test", 5300, 5301, "tok_43-chars", caHex));

        var xml = EnrollmentXml.Load(path);

        // The pin written from caHex must equal the thumbprint the agent's validator computes from
        // the same certificate.
        Assert.Equal(("autologon.example.test", 5300, 5301, "tok_43-chars", ServerCertificateValidator.Sha256Thumbprint(ca)),
            (xml.ServerAddress, xml.AgentPort, xml.EnrollPort, xml.InstallToken, xml.CaThumbprint));
    }

    /// <summary>
    /// Stands in for the machine's Kerberos identity; the token text embeds the SPN, so the test
    /// can see which SPN was asked for.
    /// </summary>
    sealed class FakeKerberos(bool joined) : IMachineKerberosIdentity
    {
        public string CreateNegotiateToken(string serverSpn) => "Negotiate ticket-for-" + serverSpn;
        public bool IsDomainJoined => joined;
        public string? MachineSid => joined ? "S-1-5-21-1-2-3-1104" : null;
    }

    /// <summary>
    /// A machine that is not domain-joined sends neither a Negotiate header nor a claimed SID.
    /// </summary>
    [Theory]
    [InlineData(true, "Negotiate ticket-for-autologon.example.test", "S-1-5-21-1-2-3-1104")]
    [InlineData(false, null, null)]
    public void Prepare_sends_the_machine_account_only_from_a_domain_member(bool joined, string? header, string? sid)
    {
        var auth = new MachineAuthorizationProvider(new FakeKerberos(joined)).Prepare("autologon.example.test");
        Assert.Equal((header, sid), (auth.AuthorizationHeader, auth.ClaimedMachineSid));
    }

    /// <summary>
    /// The marker's SID is compared after trimming the trailing CRLF and ignoring case. With no
    /// marker the decision is NotImaging whatever the SID, and a marker with an unknown current SID
    /// is Undetermined.
    /// </summary>
    [Theory]
    [InlineData(false, null, "S-1-5-21-1", ImageReference.Decision.NotImaging)]
    [InlineData(true, "S-1-5-21-1\r\n", "s-1-5-21-1", ImageReference.Decision.Reference)]
    [InlineData(true, "S-1-5-21-1", "S-1-5-21-2", ImageReference.Decision.Generalized)]
    [InlineData(true, "S-1-5-21-1", null, ImageReference.Decision.Undetermined)]   // own SID unknown
    public void Image_reference_marker_holds_enrolment_until_the_machine_SID_changes(
        bool exists, string? content, string? sid, ImageReference.Decision expected)
        => Assert.Equal(expected, ImageReference.Evaluate(exists, content, sid));

    /// <summary>
    /// No recorded SID means record the current one. A differing SID marks a copied image, and an
    /// unknown current SID gives Unknown rather than a match.
    /// </summary>
    [Theory]
    [InlineData(null, "S-1-5-21-1", MachineIdentity.EnrolledSidCheck.Record)]
    [InlineData("S-1-5-21-1", "S-1-5-21-1", MachineIdentity.EnrolledSidCheck.Match)]
    [InlineData("S-1-5-21-1", "S-1-5-21-2", MachineIdentity.EnrolledSidCheck.Changed)]
    [InlineData("S-1-5-21-1", null, MachineIdentity.EnrolledSidCheck.Unknown)]
    public void Enrolled_SID_check_detects_a_generalised_copy(string? recorded, string? current, MachineIdentity.EnrolledSidCheck expected)
        => Assert.Equal(expected, MachineIdentity.CheckEnrolledSid(recorded, current));
}
