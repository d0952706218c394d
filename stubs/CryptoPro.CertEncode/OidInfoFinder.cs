// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Hash algorithms by CryptoAPI ALG_ID and OID, and which of them the providers of this
    /// machine (see CryptProvider) sign with.
    /// </summary>
    public static class OidInfoFinder
    {
        public const int CALG_MD2 = 0x8001;
        public const int CALG_MD4 = 0x8002;
        public const int CALG_MD5 = 0x8003;
        public const int CALG_SHA1 = 0x8004;
        public const int CALG_SHA_256 = 0x800c;
        public const int CALG_SHA_384 = 0x800d;
        public const int CALG_SHA_512 = 0x800e;
        public const int CALG_GR3411 = 0x801e;
        public const int CALG_GR3411_2012_256 = 0x8021;
        public const int CALG_GR3411_2012_512 = 0x8022;

        private sealed class HashInfo
        {
            public HashInfo(int algId, string oid, string name)
            {
                this.AlgId = algId;
                this.Oid = oid;
                this.Name = name;
            }

            public int AlgId { get; private set; }

            public string Oid { get; private set; }

            public string Name { get; private set; }
        }

        private static readonly HashInfo[] Hashes =
        {
            new HashInfo(CALG_MD2, "1.2.840.113549.2.2", "md2"),
            new HashInfo(CALG_MD4, "1.2.840.113549.2.4", "md4"),
            new HashInfo(CALG_MD5, "1.2.840.113549.2.5", "md5"),
            new HashInfo(CALG_SHA1, "1.3.14.3.2.26", "sha1"),
            new HashInfo(CALG_SHA_256, "2.16.840.1.101.3.4.2.1", "sha256"),
            new HashInfo(CALG_SHA_384, "2.16.840.1.101.3.4.2.2", "sha384"),
            new HashInfo(CALG_SHA_512, "2.16.840.1.101.3.4.2.3", "sha512"),
            new HashInfo(CALG_GR3411, "1.2.643.2.2.9", "GOST R 34.11-94"),
            new HashInfo(CALG_GR3411_2012_256, "1.2.643.7.1.1.2.2", "GOST R 34.11-2012 256"),
            new HashInfo(CALG_GR3411_2012_512, "1.2.643.7.1.1.2.3", "GOST R 34.11-2012 512"),
        };

        public static int GetHashAlgIdByOid(string hashOid)
        {
            HashInfo info = Hashes.FirstOrDefault(h => h.Oid == hashOid);
            if (info == null)
            {
                throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Неизвестный алгоритм хэширования: {0}", hashOid));
            }

            return info.AlgId;
        }

        public static Oid GetHashOid(int hashAlgorithm)
        {
            HashInfo info = Hashes.FirstOrDefault(h => h.AlgId == hashAlgorithm);
            if (info == null)
            {
                throw new CryptographicException(string.Format(CultureInfo.InvariantCulture, "Неизвестный алгоритм хэширования: 0x{0:x}", hashAlgorithm));
            }

            return new Oid(info.Oid, info.Name);
        }

        /// <summary>
        /// Whether the provider can sign with the hash: the RSA/AES provider with MD5 and the SHA
        /// family, the older RSA providers with MD2, MD4, MD5 and SHA-1, the DSS providers with SHA-1.
        /// </summary>
        public static bool HasSignatureAlgorithm(CspParameters cspParameters, string hashOid)
        {
            if (cspParameters == null)
            {
                throw new ArgumentNullException("cspParameters");
            }

            HashInfo info = Hashes.FirstOrDefault(h => h.Oid == hashOid);
            if (info == null)
            {
                return false;
            }

            int type = CryptProvider.ResolveType(cspParameters.ProviderType, cspParameters.ProviderName);
            switch (type)
            {
                case CryptProvider.PROV_RSA_AES:
                    return info.AlgId == CALG_MD5 || info.AlgId == CALG_SHA1 || info.AlgId == CALG_SHA_256
                        || info.AlgId == CALG_SHA_384 || info.AlgId == CALG_SHA_512;
                case CryptProvider.PROV_RSA_FULL:
                case CryptProvider.PROV_RSA_SCHANNEL:
                    return info.AlgId == CALG_MD2 || info.AlgId == CALG_MD4 || info.AlgId == CALG_MD5 || info.AlgId == CALG_SHA1;
                case CryptProvider.PROV_DSS:
                case CryptProvider.PROV_DSS_DH:
                    return info.AlgId == CALG_SHA1;
                default:
                    return false;
            }
        }
    }
}
