// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft Certificate Template extension (1.3.6.1.4.1.311.21.7).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// CertificateTemplate ::= SEQUENCE { templateID OBJECT IDENTIFIER, templateMajorVersion
    /// INTEGER OPTIONAL, templateMinorVersion INTEGER OPTIONAL }.
    /// </summary>
    public class X509CertificateTemplateExtension : X509Extension
    {
        public const string OidValue = "1.3.6.1.4.1.311.21.7";

        public X509CertificateTemplateExtension(AsnEncodedData encodedData, bool critical)
            : base(OidValue, encodedData.RawData, critical)
        {
            Asn1Sequence sequence = Der.DecodeSequence(encodedData.RawData);
            this.TemplateOid = DerObjectIdentifier.GetInstance(sequence[0]).Id;
            this.MajorVersion = sequence.Count > 1 ? DerInteger.GetInstance(sequence[1]).Value.IntValue : 0;
            this.MinorVersion = sequence.Count > 2 ? DerInteger.GetInstance(sequence[2]).Value.IntValue : 0;
        }

        public X509CertificateTemplateExtension(string templateOid, int majorVersion, int minorVersion)
            : base(OidValue, new DerSequence(new DerObjectIdentifier(templateOid), new DerInteger(majorVersion), new DerInteger(minorVersion)).GetDerEncoded(), false)
        {
            this.TemplateOid = templateOid;
            this.MajorVersion = majorVersion;
            this.MinorVersion = minorVersion;
        }

        public string TemplateOid { get; private set; }

        public int MajorVersion { get; private set; }

        public int MinorVersion { get; private set; }
    }
}
