// Stand-in for the outside library CryptoPro.CertEncode (not available here): a GeneralName (RFC 5280 4.2.1.6) over BouncyCastle.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using BcGeneralName = Org.BouncyCastle.Asn1.X509.GeneralName;

namespace CryptoPro.CertEncode
{
    public class GeneralName
    {
        private readonly BcGeneralName name;

        public GeneralName(X500DistinguishedName directoryName)
            : this(new BcGeneralName(X509Name.GetInstance(Der.Decode(directoryName.RawData))))
        {
        }

        /// <summary>Строковая форма: адрес e-mail, DNS-имя, URI или IP-адрес.</summary>
        public GeneralName(GeneralNameKind kind, string value)
            : this(new BcGeneralName((int)kind, value))
        {
        }

        /// <summary>otherName: тип и DER-кодировка значения.</summary>
        public GeneralName(AsnEncodedData otherName)
            : this(new BcGeneralName(
                BcGeneralName.OtherName,
                new DerSequence(new DerObjectIdentifier(otherName.Oid.Value), new DerTaggedObject(true, 0, Der.Decode(otherName.RawData)))))
        {
        }

        internal GeneralName(BcGeneralName name)
        {
            this.name = name;
        }

        public GeneralNameKind Kind
        {
            get { return (GeneralNameKind)this.name.TagNo; }
        }

        /// <summary>Для otherName: OID типа и DER-кодировка значения; иначе null.</summary>
        public AsnEncodedData OtherName
        {
            get
            {
                if (this.Kind != GeneralNameKind.OtherName)
                {
                    return null;
                }

                var sequence = Asn1Sequence.GetInstance(this.name.Name);
                string type = DerObjectIdentifier.GetInstance(sequence[0]).Id;
                Asn1Object value = Asn1TaggedObject.GetInstance(sequence[1]).GetObject();
                return new AsnEncodedData(type, value.GetDerEncoded());
            }
        }

        /// <summary>Значение строковых видов (e-mail, DNS, URI); для directoryName - имя.</summary>
        public string Value
        {
            get
            {
                switch (this.Kind)
                {
                    case GeneralNameKind.Rfc822Name:
                    case GeneralNameKind.DnsName:
                    case GeneralNameKind.UniformResourceIdentifier:
                        return Der.GetString(this.name.Name);
                    case GeneralNameKind.DirectoryName:
                        return new X500DistinguishedName(this.name.Name.ToAsn1Object().GetDerEncoded()).Name;
                    default:
                        return this.name.Name.ToString();
                }
            }
        }

        internal BcGeneralName ToAsn1()
        {
            return this.name;
        }

        public override string ToString()
        {
            switch (this.Kind)
            {
                case GeneralNameKind.Rfc822Name:
                    return "RFC822 Name=" + this.Value;
                case GeneralNameKind.DnsName:
                    return "DNS Name=" + this.Value;
                case GeneralNameKind.UniformResourceIdentifier:
                    return "URL=" + this.Value;
                case GeneralNameKind.DirectoryName:
                    return "Directory Address:" + this.Value;
                case GeneralNameKind.OtherName:
                    return "Other Name:" + this.OtherName.Oid.Value + "=" + Der.ToHex(this.OtherName.RawData);
                default:
                    return this.Kind + "=" + this.Value;
            }
        }
    }
}
