using System.Formats.Asn1;
using System.Text;

namespace Syvanex.Autologon.Server.Auth;

/// <summary>
/// Reads the mechanism out of a raw <c>Negotiate</c> token without handing it to the OS: a bare
/// NTLMSSP message, a bare Kerberos GSS-API token (RFC 4121), or an SPNEGO NegTokenInit
/// (RFC 4178) whose preferred (first) mechType and optimistic mechToken decide. Anything that does
/// not parse is <see cref="NegotiateMechanism.Unknown"/>.
/// </summary>
public static class NegotiateTokenInspector
{
    private const string SpnegoOid = "1.3.6.1.5.5.2";
    private const string KerberosOid = "1.2.840.113554.1.2.2";
    private const string MsKerberosOid = "1.2.840.48018.1.2.2";
    private const string NtlmOid = "1.3.6.1.4.1.311.2.2.10";
    private static readonly byte[] NtlmSignature = Encoding.ASCII.GetBytes("NTLMSSP\0");

    public static NegotiateMechanism Classify(byte[] token)
    {
        if (token.AsSpan().StartsWith(NtlmSignature)) return NegotiateMechanism.Ntlm;
        try
        {
            // InitialContextToken ::= [APPLICATION 0] IMPLICIT SEQUENCE { thisMech OID, innerToken ANY }
            var outer = new AsnReader(token, AsnEncodingRules.BER)
                .ReadSequence(new Asn1Tag(TagClass.Application, 0, isConstructed: true));
            var thisMech = outer.ReadObjectIdentifier();
            if (thisMech is KerberosOid or MsKerberosOid) return NegotiateMechanism.Kerberos;
            if (thisMech != SpnegoOid) return NegotiateMechanism.Unknown;

            // NegotiationToken ::= CHOICE { negTokenInit [0] NegTokenInit, ... }
            var init = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0))
                            .ReadSequence();
            string? preferred = null;
            byte[]? mechToken = null;
            while (init.HasData)
            {
                var tag = init.PeekTag();
                var field = init.ReadSequence(tag);
                if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
                {
                    var types = field.ReadSequence();
                    if (types.HasData) preferred = types.ReadObjectIdentifier();
                }
                else if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 2)))
                {
                    mechToken = field.ReadOctetString();
                }
            }

            // An optimistic token in NTLMSSP form is NTLM whatever the list claims.
            if (mechToken is not null && mechToken.AsSpan().StartsWith(NtlmSignature)) return NegotiateMechanism.Ntlm;
            return preferred switch
            {
                KerberosOid or MsKerberosOid => NegotiateMechanism.Kerberos,
                NtlmOid => NegotiateMechanism.Ntlm,
                _ => NegotiateMechanism.Unknown,
            };
        }
        catch (AsnContentException)
        {
            return NegotiateMechanism.Unknown;
        }
    }
}
