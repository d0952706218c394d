// Stand-in for the outside library CryptoPro.Configuration (not available here): the subject alternative name of a certificate template: <SubjectAltName Dns=".." Email=".." Upn=".." DirectoryGuid=".."/>, filled from the requester profile.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using CryptoPro.CertEncode;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.Configuration
{
    public class PkiSubjectAltNameTemplate
    {
        public bool RequireDns { get; private set; }

        public bool RequireEmail { get; private set; }

        public bool RequireUpn { get; private set; }

        public bool RequireDirectoryGuid { get; private set; }

        /// <summary>
        /// SAN из профиля: DNS (1.2.643.2.2.44.5 или .3), e-mail (1.2.840.113549.1.9.1), UPN
        /// (1.3.6.1.4.1.311.20.2.3 или 1.2.840.113556.1.4.656), GUID (1.3.6.1.4.1.311.25.1 или
        /// 1.2.840.113556.1.4.2); null, если ни одного имени нет.
        /// </summary>
        public X509Extension Encode(ProfileAttributes profile, bool forceUtf8)
        {
            profile = profile ?? new ProfileAttributes();
            var names = new GeneralNameCollection();
            string dns = First(profile, "1.2.643.2.2.44.5", "1.2.643.2.2.44.3");
            if (this.RequireDns && dns != null)
            {
                names.Add(new GeneralName(GeneralNameKind.DnsName, dns));
            }

            string email = First(profile, "1.2.840.113549.1.9.1", null);
            if (this.RequireEmail && email != null)
            {
                names.Add(new GeneralName(GeneralNameKind.Rfc822Name, email));
            }

            string upn = First(profile, "1.3.6.1.4.1.311.20.2.3", "1.2.840.113556.1.4.656");
            if (this.RequireUpn && upn != null)
            {
                names.Add(new GeneralName(new AsnEncodedData("1.3.6.1.4.1.311.20.2.3", new DerUtf8String(upn).GetDerEncoded())));
            }

            string guid = First(profile, "1.3.6.1.4.1.311.25.1", "1.2.840.113556.1.4.2");
            if (this.RequireDirectoryGuid && guid != null)
            {
                names.Add(new GeneralName(new AsnEncodedData("1.3.6.1.4.1.311.25.1", new DerOctetString(new Guid(guid).ToByteArray()).GetDerEncoded())));
            }

            return names.Count == 0 ? null : new X509SubjectAlternativeNameExtension(names, false);
        }

        internal static PkiSubjectAltNameTemplate FromXml(XElement element)
        {
            return element == null ? null : new PkiSubjectAltNameTemplate
            {
                RequireDns = PkiXml.Bool(element, "Dns"),
                RequireEmail = PkiXml.Bool(element, "Email"),
                RequireUpn = PkiXml.Bool(element, "Upn"),
                RequireDirectoryGuid = PkiXml.Bool(element, "DirectoryGuid"),
            };
        }

        private static string First(ProfileAttributes profile, string oid, string fallbackOid)
        {
            string value = profile[oid];
            if (string.IsNullOrEmpty(value) && fallbackOid != null)
            {
                value = profile[fallbackOid];
            }

            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
