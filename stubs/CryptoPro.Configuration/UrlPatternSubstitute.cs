// Stand-in for the outside library CryptoPro.Configuration (not available here): substitutes the certsrv %N tokens of publication URLs and builds CDP and AIA extensions from them.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptoPro.CertEncode;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Подстановка в шаблоны URL значений ЦС (свойства IServerPolicy.GetCertificateProperty):
    /// %1 - DNS-имя сервера (MachineDNSName), %2 - короткое имя сервера (MachineShortName),
    /// %3 - имя ЦС (SanitizedCAName), %4 - суффикс сертификата ЦС (CertSuffix), %5 и %6 - пусто
    /// (нет каталога), %7 - короткое имя ЦС (SanitizedShortName), %8 - суффикс CRL (CRLSuffix),
    /// %9 - "+" для разностного CRL, %10 и %11 - атрибуты LDAP CRL и сертификата ЦС,
    /// %17 - идентификатор ключа ЦС (SKI сертификата ЦС, шестнадцатеричный, строчными).
    /// Неизвестные маркеры остаются как есть. В URL со схемой (кроме file) пробелы кодируются %20.
    /// </summary>
    public class UrlPatternSubstitute
    {
        private readonly IServerPolicy serverPolicy;

        private readonly bool crlUrls;

        private readonly bool delta;

        /// <param name="crlUrls">
        /// true - шаблоны CRLPublicationURLs; false - CACertPublicationURLs (тогда бит
        /// CSURL_ADDTOCERTOCSP дает адреса OCSP в AIA).
        /// </param>
        public UrlPatternSubstitute(IServerPolicy serverPolicy, bool crlUrls)
            : this(serverPolicy, crlUrls, false)
        {
        }

        public UrlPatternSubstitute(IServerPolicy serverPolicy, bool crlUrls, bool delta)
        {
            Guard.IsNotNull(serverPolicy, "serverPolicy");
            this.serverPolicy = serverPolicy;
            this.crlUrls = crlUrls;
            this.delta = delta;
        }

        public StringCollection Substitute(StringCollection patterns)
        {
            var result = new StringCollection();
            if (patterns != null)
            {
                foreach (string pattern in patterns)
                {
                    result.Add(this.SubstituteUrl(pattern));
                }
            }

            return result;
        }

        /// <summary>URL по шаблону (префикс флагов, если есть, отбрасывается).</summary>
        public string SubstituteUrl(string pattern)
        {
            int flags;
            string url = UrlPatternCollection.Split(pattern, out flags);
            var result = new StringBuilder();
            for (int i = 0; i < url.Length; i++)
            {
                string value;
                int length;
                if (url[i] == '%' && this.TryToken(url, i + 1, out value, out length))
                {
                    result.Append(value);
                    i += length;
                }
                else
                {
                    result.Append(url[i]);
                }
            }

            string text = result.ToString();
            int scheme = text.IndexOf("://", StringComparison.Ordinal);
            return scheme > 0 && !text.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? text.Replace(" ", "%20")
                : text;
        }

        /// <summary>CDP с одной точкой распространения: все URL с флагом CSURL_ADDTOCERTCDP (или без флагов); null, если таких нет.</summary>
        public X509CrlDistributionPointsExtension ToCdpExtension(StringCollection urls)
        {
            var names = new GeneralNameCollection();
            foreach (string url in this.Select(urls, UrlPrefix.CertCdpEntry, true))
            {
                names.Add(new GeneralName(GeneralNameKind.UniformResourceIdentifier, url));
            }

            if (names.Count == 0)
            {
                return null;
            }

            var points = new DistributionPointCollection();
            points.Add(new DistributionPoint(new DistributionPointName(names)));
            return new X509CrlDistributionPointsExtension(points, false);
        }

        public X509AuthorityInfoAccessExtension ToAiaExtension(StringCollection urls)
        {
            return this.ToAiaExtension(urls, null);
        }

        /// <summary>
        /// AIA: caIssuers - URL с флагом CSURL_ADDTOCERTCDP (или без флагов), OCSP - URL с флагом
        /// CSURL_ADDTOCERTOCSP и ocspUrls; null, если нет ни одного.
        /// </summary>
        public X509AuthorityInfoAccessExtension ToAiaExtension(StringCollection urls, StringCollection ocspUrls)
        {
            var descriptions = new Collection<AccessDescription>();
            foreach (string url in this.Select(urls, UrlPrefix.CertCdpEntry, true))
            {
                descriptions.Add(new AccessDescription(new Oid(AccessDescription.CAIssuersOid), new GeneralName(GeneralNameKind.UniformResourceIdentifier, url)));
            }

            if (!this.crlUrls)
            {
                foreach (string url in this.Select(urls, UrlPrefix.OcspEntry, false))
                {
                    descriptions.Add(new AccessDescription(new Oid(AccessDescription.OcspOid), new GeneralName(GeneralNameKind.UniformResourceIdentifier, url)));
                }
            }

            foreach (string url in this.Select(ocspUrls, UrlPrefix.OcspEntry, true))
            {
                descriptions.Add(new AccessDescription(new Oid(AccessDescription.OcspOid), new GeneralName(GeneralNameKind.UniformResourceIdentifier, url)));
            }

            return descriptions.Count == 0 ? null : new X509AuthorityInfoAccessExtension(descriptions, false);
        }

        private StringCollection Select(StringCollection patterns, UrlPrefix prefix, bool unprefixed)
        {
            var result = new StringCollection();
            if (patterns == null)
            {
                return result;
            }

            foreach (string pattern in patterns)
            {
                int flags;
                UrlPatternCollection.Split(pattern, out flags);
                if ((flags < 0 && unprefixed) || (flags >= 0 && (flags & (int)prefix) != 0))
                {
                    result.Add(this.SubstituteUrl(pattern));
                }
            }

            return result;
        }

        private bool TryToken(string url, int start, out string value, out int length)
        {
            value = null;
            length = 0;
            for (int digits = 2; digits >= 1; digits--)
            {
                int number;
                if (start + digits <= url.Length &&
                    int.TryParse(url.Substring(start, digits), NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
                    (value = this.Token(number)) != null)
                {
                    length = digits;
                    return true;
                }
            }

            return false;
        }

        private string Token(int number)
        {
            switch (number)
            {
                case 1:
                    return this.Property("MachineDNSName");
                case 2:
                    return this.Property("MachineShortName");
                case 3:
                    return this.Property("SanitizedCAName");
                case 4:
                    return this.Property("CertSuffix");
                case 5:
                case 6:
                    return string.Empty;
                case 7:
                    return this.Property("SanitizedShortName");
                case 8:
                    return this.Property("CRLSuffix");
                case 9:
                    return this.delta ? "+" : string.Empty;
                case 10:
                    return "?certificateRevocationList?base?objectClass=cRLDistributionPoint";
                case 11:
                    return "?cACertificate?base?objectClass=certificationAuthority";
                case 17:
                    var raw = (byte[])this.serverPolicy.GetCertificateProperty("RawCACertificate");
                    return X509SubjectKeyIdentifierExtensionUtils.GetSubjectKeyIdentifier(new X509Certificate2(raw)).SubjectKeyIdentifier.ToLowerInvariant();
                default:
                    return null;
            }
        }

        private string Property(string name)
        {
            object value = this.serverPolicy.GetCertificateProperty(name);
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
