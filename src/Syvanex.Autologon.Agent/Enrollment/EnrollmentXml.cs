using System.Xml.Linq;

namespace Syvanex.Autologon.Agent.Enrollment;

/// <summary>
/// The enrolment file (<c>autologon-enroll.xml</c>) the console's Deploy page and push deployment
/// write:
/// <code>
/// &lt;SyvanexAutologonEnrollment version="1"&gt;
///   &lt;ServerAddress&gt;…&lt;/ServerAddress&gt; &lt;AgentPort&gt;5300&lt;/AgentPort&gt; &lt;EnrollPort&gt;5301&lt;/EnrollPort&gt;
///   &lt;InstallToken&gt;…&lt;/InstallToken&gt; &lt;CaThumbprint&gt;SHA256:&lt;hex&gt;&lt;/CaThumbprint&gt;
/// &lt;/SyvanexAutologonEnrollment&gt;
/// </code>
/// </summary>
public sealed class EnrollmentXml
{
    private const string PinPrefix = "SHA256:";

    public string ServerAddress { get; init; } = "";
    public int AgentPort { get; init; }
    public int EnrollPort { get; init; }
    public string InstallToken { get; init; } = "";

    /// <summary>
    /// The pinned server CA: SHA-256 of its DER bytes as lower-case hex, without the file's
    /// <c>SHA256:</c> prefix, so it compares ordinally with
    /// <see cref="Security.ServerCertificateValidator.Sha256Thumbprint"/>.
    /// </summary>
    public string CaThumbprint { get; init; } = "";

    /// <summary>Reads and parses the file; a missing file or element throws.</summary>
    public static EnrollmentXml Load(string path)
    {
        var root = XDocument.Load(path).Root!;

        string Element(string name) => root.Element(name)?.Value.Trim()
            ?? throw new InvalidDataException($"'{path}' has no <{name}>");

        var pin = Element("CaThumbprint");
        if (pin.StartsWith(PinPrefix, StringComparison.OrdinalIgnoreCase))
            pin = pin[PinPrefix.Length..];

        return new EnrollmentXml
        {
            ServerAddress = Element("ServerAddress"),
            AgentPort = int.Parse(Element("AgentPort"), System.Globalization.CultureInfo.InvariantCulture),
            EnrollPort = int.Parse(Element("EnrollPort"), System.Globalization.CultureInfo.InvariantCulture),
            InstallToken = Element("InstallToken"),
            CaThumbprint = pin.ToLowerInvariant(),
        };
    }
}
