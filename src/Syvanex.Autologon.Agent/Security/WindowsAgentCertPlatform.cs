/*
 * Carries out the Windows certificate store work behind a CA rotation. Roots are added to or
 * removed from the LocalMachine Root store, matched by SHA-256 of the raw certificate. Client keys
 * come from EnrollmentClient along with a release action that deletes that key. Older client
 * certificates for an agent are removed from the LocalMachine My store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Agent.Enrollment;

namespace Syvanex.Autologon.Agent.Security;

/// <summary>
/// The certificate operations a CA rotation needs, against the Windows machine stores the agent's
/// enrolment already uses.
/// </summary>
public sealed class WindowsAgentCertPlatform : IAgentCertPlatform
{
    public void InstallRoot(X509Certificate2 ca)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        if (!store.Certificates.Contains(ca)) store.Add(ca);
    }

    public void RemoveRoot(string sha256)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // The store collection is copied first, so removing certificates doesn't change the
        // collection while it is being looped over. Every copy whose SHA-256 matches is removed.
        foreach (var c in store.Certificates.ToArray())
            if (string.Equals(ServerCertificateValidator.Sha256Thumbprint(c), sha256, StringComparison.OrdinalIgnoreCase))
                store.Remove(c);
    }

    public (RSA Key, Action Release) CreateClientKey()
    {
        var (rsa, keyName) = EnrollmentClient.CreateMachineKey();
        // Calling the release action deletes the named machine key. The rotation handler calls it
        // unless the renewal succeeded.
        return (rsa, () => EnrollmentClient.TryDeleteKey(keyName));
    }

    public void InstallClientCert(X509Certificate2 certWithKey) =>
        EnrollmentClient.InstallClientCert(certWithKey);

    public void RemoveOtherClientCerts(Guid agentId, string keepSha1Thumbprint)
    {
        var subject = $"CN=Syvanex Autologon Manager Agent {agentId}";
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (var c in store.Certificates.ToArray())
        {
            if (!c.Subject.StartsWith(subject, StringComparison.OrdinalIgnoreCase)) continue;
            // The kept certificate is matched by its Windows Thumbprint, which is the SHA-1 form
            // saved as ClientCertThumbprint.
            if (string.Equals(c.Thumbprint, keepSha1Thumbprint, StringComparison.OrdinalIgnoreCase)) continue;

            // The private key is deleted before the certificate is removed. The `as` cast skips
            // keys that aren't CNG.
            try { (c.GetRSAPrivateKey() as RSACng)?.Key.Delete(); }
            catch (CryptographicException) { /* key already gone */ }
            store.Remove(c);
        }
    }
}
