// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Stores of CRLs. A store opened from a serialized store (SST) or a PKCS #7 is held in memory
    /// with the CRLs it carries; the CRLs of a system store are files *.crl in the folder Mono keeps
    /// the store in (LocalMachine: /usr/share/.mono/certs/&lt;store&gt;, CurrentUser:
    /// ~/.config/.mono/certs/&lt;store&gt;), as Mono's own certificate stores keep them.
    /// </summary>
    public static class X509StoreUtility
    {
        private const uint SstMagic = 0x54524543;

        /// <summary>Element of an SST holding an encoded CRL (CERT_CRL_PROP_ID).</summary>
        private const uint SstCrlElement = 33;

        private static readonly ConditionalWeakTable<X509Store, List<X509Crl>> MemoryStores = new ConditionalWeakTable<X509Store, List<X509Crl>>();

        /// <summary>The CRLs of the store: of a store opened from data, those it carried; of a system store, those installed in it.</summary>
        public static IEnumerable<X509Crl> RetrieveCrlsFromStore(X509Store store)
        {
            Guard.IsNotNull(store, "store");
            List<X509Crl> crls;
            if (MemoryStores.TryGetValue(store, out crls))
            {
                return crls.ToArray();
            }

            string folder = GetFolder(store);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.crl").OrderBy(f => f, StringComparer.Ordinal).Select(f => new X509Crl(File.ReadAllBytes(f))).ToArray()
                : new X509Crl[0];
        }

        /// <summary>
        /// Installs the CRL in the system store: it replaces the CRL of the same kind (base or
        /// delta) of the same issuer key unless that one was issued later.
        /// </summary>
        public static void AddCrlToStore(X509Store store, X509Crl crl)
        {
            Guard.IsNotNull(store, "store");
            Guard.IsNotNull(crl, "crl");
            CertificateList list = CertificateList.GetInstance(Asn1Object.FromByteArray(crl.RawData));
            X509Extensions extensions = list.TbsCertList.Extensions;
            Org.BouncyCastle.Asn1.X509.X509Extension authorityKey = extensions == null ? null : extensions.GetExtension(X509Extensions.AuthorityKeyIdentifier);
            bool delta = extensions != null && extensions.GetExtension(X509Extensions.DeltaCrlIndicator) != null;

            byte[] identity = list.Issuer.GetDerEncoded().Concat(authorityKey == null ? new byte[0] : authorityKey.Value.GetOctets()).ToArray();
            string name;
            using (var sha1 = SHA1.Create())
            {
                name = "crl-" + BitConverter.ToString(sha1.ComputeHash(identity)).Replace("-", string.Empty) + (delta ? "-delta" : string.Empty) + ".crl";
            }

            string folder = GetFolder(store);
            string path = Path.Combine(folder, name);
            if (File.Exists(path) && new X509Crl(File.ReadAllBytes(path)).ThisUpdate > crl.ThisUpdate)
            {
                return;
            }

            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, crl.RawData);
        }

        /// <summary>The store of a Microsoft serialized store (SST) with its CRLs; null when the data is no SST.</summary>
        public static X509Store TryOpenSerializedStore(byte[] encoded)
        {
            Guard.IsNotNull(encoded, "encoded");
            var crls = new List<X509Crl>();
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(encoded, false)))
                {
                    if (reader.ReadUInt32() != 0 || reader.ReadUInt32() != SstMagic)
                    {
                        return null;
                    }

                    // Elements { DWORD id, DWORD encoding, DWORD length, data } up to an element of zeros.
                    while (true)
                    {
                        uint id = reader.ReadUInt32();
                        reader.ReadUInt32();
                        int length = checked((int)reader.ReadUInt32());
                        if (id == 0 && length == 0)
                        {
                            break;
                        }

                        byte[] data = reader.ReadBytes(length);
                        if (data.Length != length)
                        {
                            return null;
                        }

                        if (id == SstCrlElement)
                        {
                            crls.Add(new X509Crl(data));
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }

            return OpenMemoryStore(crls);
        }

        /// <summary>The store of a PKCS #7 (CMS SignedData) with its CRLs; null when the data is no SignedData.</summary>
        public static X509Store TryOpenPkcs7Store(byte[] encoded)
        {
            Guard.IsNotNull(encoded, "encoded");
            SignedData signedData;
            try
            {
                ContentInfo contentInfo = ContentInfo.GetInstance(Asn1Object.FromByteArray(encoded));
                if (!CmsObjectIdentifiers.SignedData.Equals(contentInfo.ContentType))
                {
                    return null;
                }

                signedData = SignedData.GetInstance(contentInfo.Content);
            }
            catch (Exception)
            {
                return null;
            }

            var crls = new List<X509Crl>();
            if (signedData.CRLs != null)
            {
                crls.AddRange(signedData.CRLs.Cast<Asn1Encodable>().Select(c => new X509Crl(c.GetDerEncoded())));
            }

            return OpenMemoryStore(crls);
        }

        private static X509Store OpenMemoryStore(List<X509Crl> crls)
        {
            // Never opened: the store stands only for the CRLs kept with it.
            var store = new X509Store("Memory", StoreLocation.CurrentUser);
            MemoryStores.Add(store, crls);
            return store;
        }

        private static string GetFolder(X509Store store)
        {
            string root = Path.Combine(
                Environment.GetFolderPath(store.Location == StoreLocation.LocalMachine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData),
                Path.Combine(".mono", "certs"));
            return Path.Combine(root, string.Equals(store.Name, "Root", StringComparison.OrdinalIgnoreCase) ? "Trust" : store.Name);
        }
    }
}
