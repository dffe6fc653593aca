/*
 * Tests CaEndorsement, where an existing CA signs a successor CA and an agent pinned to the old
 * CA's SHA-256 thumbprint decides whether to accept it. The certificates are self-signed and built
 * by Ca from static keys, all dated around one shared Now so validity checks are repeatable within
 * a run. Offer bundles a successor and an endorsement with Predecessor's PEM and thumbprint, so
 * TryVerifyForPin succeeds only if the pin given names Predecessor. The tests cover acceptance,
 * refusal of forged or mismatched endorsements, and the successor profile checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Shared.Protocol.Tests;

public class CaEndorsementTests
{
    // Throwaway test CAs, made once per run.
    static readonly RSA OldKey = RSA.Create(2048), NewKey = RSA.Create(3072), SmallKey = RSA.Create(2048);
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    static readonly X509Certificate2 Predecessor = Ca(OldKey, "CN=Old CA");
    static readonly X509Certificate2 Successor = Ca(NewKey, "CN=New CA");

    /// <summary>
    /// pathLen below zero omits the path length constraint; Math.Max still passes 0 because the
    /// constructor needs a non-negative value. fromDays -1 makes a certificate valid from one day
    /// before Now.
    /// </summary>
    static X509Certificate2 Ca(RSA key, string name, bool ca = true, int pathLen = 0,
        X509KeyUsageFlags usage = X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, int fromDays = -1, int toDays = 365)
    {
        var req = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, pathLen >= 0, Math.Max(pathLen, 0), true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        return req.CreateSelfSigned(Now.AddDays(fromDays), Now.AddDays(toDays));
    }

    /// <summary>
    /// Predecessor is always the offered predecessor, so the pin is the only thing the tests vary
    /// on that side.
    /// </summary>
    static CaSuccessor Offer(X509Certificate2 successor, string endorsement) => new()
    {
        CertPem = successor.ExportCertificatePem(),
        PredecessorCertPem = Predecessor.ExportCertificatePem(),
        PredecessorThumbprint = CaEndorsement.Sha256Hex(Predecessor),
        Endorsement = endorsement,
    };

    [Fact]
    public void Predecessor_endorses_successor_and_a_pinned_agent_accepts_it()
    {
        var endorsement = CaEndorsement.Sign(Predecessor, Successor);

        Assert.True(CaEndorsement.Verify(Predecessor, Successor, endorsement));
        // The pin is upper-cased, so the test expects the thumbprint comparison to ignore hex
        // case.
        Assert.True(CaEndorsement.TryVerifyForPin(Offer(Successor, endorsement), CaEndorsement.Sha256Hex(Predecessor).ToUpperInvariant(), Now, out var accepted));
        Assert.Equal(Successor.RawData, accepted!.RawData);
    }

    [Fact]
    public void Forged_or_mismatched_endorsements_are_refused()
    {
        var pin = CaEndorsement.Sha256Hex(Predecessor);
        var genuine = CaEndorsement.Sign(Predecessor, Successor);
        // Same successor key, different certificate: the endorsement names the other fingerprint.
        var other = Ca(NewKey, "CN=Other CA");
        // forger carries Predecessor's subject name but a different key, so a match on name alone
        // must not be enough.
        var forger = Ca(SmallKey, "CN=Old CA");

        Assert.False(CaEndorsement.Verify(Predecessor, other, genuine));
        Assert.False(CaEndorsement.TryVerifyForPin(Offer(other, genuine), pin, Now, out var s1));
        Assert.Null(s1);
        // A valid signature from the wrong key: the endorsement does not verify against the
        // offered predecessor.
        Assert.False(CaEndorsement.TryVerifyForPin(Offer(Successor, CaEndorsement.Sign(forger, Successor)), pin, Now, out _));
        // A genuine endorsement still fails when the pin names a different CA from the one
        // offered.
        Assert.False(CaEndorsement.TryVerifyForPin(Offer(Successor, genuine), CaEndorsement.Sha256Hex(forger), Now, out _));
        Assert.False(CaEndorsement.Verify(Predecessor, Successor, "not base64!"));
        // Well-formed base64 that is not a valid signature must be refused without throwing.
        Assert.False(CaEndorsement.Verify(Predecessor, Successor, Convert.ToBase64String(new byte[384])));
    }

    [Theory]
    [InlineData("leaf", "not a CA certificate")]
    [InlineData("no-keycertsign", "no keyCertSign usage")]
    [InlineData("pathlen", "unexpected path length")]
    [InlineData("small-key", "key is not RSA >= 3072 bits")]
    [InlineData("expired", "outside its validity period")]
    [InlineData("future", "outside its validity period")]
    [InlineData("skewed", null)]
    public void Successor_must_fit_the_conservative_CA_profile(string kind, string? problem)
    {
        // SmallKey is 2048 bits and fails the 3072-bit floor. The "skewed" certificate starts one
        // day after Now and is still accepted, while the "future" one starting three days ahead is
        // not, so some clock skew is tolerated.
        var cert = kind switch
        {
            "leaf" => Ca(NewKey, "CN=x", ca: false, pathLen: -1),
            "no-keycertsign" => Ca(NewKey, "CN=x", usage: X509KeyUsageFlags.DigitalSignature),
            "pathlen" => Ca(NewKey, "CN=x", pathLen: 1),
            "small-key" => Ca(SmallKey, "CN=x"),
            "expired" => Ca(NewKey, "CN=x", fromDays: -30, toDays: -1),
            "future" => Ca(NewKey, "CN=x", fromDays: 3),
            _ => Ca(NewKey, "CN=x", fromDays: 1),
        };

        // CheckSuccessorCert returns null for an acceptable certificate and otherwise the text of
        // the first problem found.
        Assert.Equal(problem, CaEndorsement.CheckSuccessorCert(cert, Now));
        // Even a correctly signed endorsement cannot get a certificate that fails the profile
        // accepted.
        if (problem is not null)
            Assert.False(CaEndorsement.TryVerifyForPin(Offer(cert, CaEndorsement.Sign(Predecessor, cert)), CaEndorsement.Sha256Hex(Predecessor), Now, out _));
    }
}
