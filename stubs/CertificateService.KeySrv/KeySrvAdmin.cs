// Stand-in for the key service CertificateService.KeySrv (a separate server holding the CA keys): one instance per process that opens the CSP containers and signs with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.CertEncode;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;

namespace CertificateService.KeySrv
{
    /// <summary>
    /// Registrations live as long as the process, as they live as long as the service. Keys stay
    /// in their CSP containers (Mono keeps them under ~/.mono/keypairs or, for the machine key
    /// set, /usr/share/.mono/keypairs); an acquired key is the open CSP object. Mono's containers
    /// have no PIN (CspParameters.KeyPassword is passed on and ignored), so no PIN is refused.
    /// Only the providers Mono serves are here (RSA and DSS types, see CryptProvider); any other
    /// type, e.g. GOST 75/80/81, is refused as a missing provider.
    /// </summary>
    public sealed class KeySrvAdmin : IKeySrvAdmin
    {
        /// <summary>Content type of a CMC response (id-cct-PKIResponse).</summary>
        private const string PkiResponseOid = "1.3.6.1.5.5.7.12.3";

        /// <summary>Signature algorithm by key kind and hash OID.</summary>
        private static readonly Dictionary<string, string> SignatureOids = new Dictionary<string, string>
        {
            { "RSA|1.2.840.113549.2.5", "1.2.840.113549.1.1.4" },
            { "RSA|1.3.14.3.2.26", "1.2.840.113549.1.1.5" },
            { "RSA|2.16.840.1.101.3.4.2.1", "1.2.840.113549.1.1.11" },
            { "RSA|2.16.840.1.101.3.4.2.2", "1.2.840.113549.1.1.12" },
            { "RSA|2.16.840.1.101.3.4.2.3", "1.2.840.113549.1.1.13" },
            { "DSA|1.3.14.3.2.26", "1.2.840.10040.4.3" },
        };

        private static readonly KeySrvAdmin instance = new KeySrvAdmin();

        private readonly List<Registration> registrations = new List<Registration>();

        private KeySrvAdmin()
        {
        }

        /// <summary>The service, as a client connecting to it sees it.</summary>
        public static KeySrvAdmin Instance
        {
            get { return instance; }
        }

        public int Register(byte[] rawCertificate, string keyContainerName, string providerName, int providerType, bool machineKeySet, int hashAlgorithm)
        {
            if (rawCertificate == null || rawCertificate.Length == 0)
            {
                throw new ArgumentNullException("rawCertificate");
            }

            if (string.IsNullOrEmpty(keyContainerName))
            {
                throw new ArgumentNullException("keyContainerName");
            }

            var certificate = new X509Certificate2(rawCertificate);
            lock (this.registrations)
            {
                int registrationId = this.FindRegistrationId(rawCertificate);
                if (registrationId >= 0)
                {
                    return registrationId;
                }

                this.registrations.Add(new Registration
                {
                    Certificate = certificate,
                    ContainerName = keyContainerName,
                    ProviderName = providerName,
                    ProviderType = providerType,
                    MachineKeySet = machineKeySet,
                    HashAlgorithm = hashAlgorithm,
                });
                return this.registrations.Count - 1;
            }
        }

        public int FindRegistrationId(byte[] rawCertificate)
        {
            if (rawCertificate == null)
            {
                throw new ArgumentNullException("rawCertificate");
            }

            lock (this.registrations)
            {
                return this.registrations.FindIndex(r => r.Certificate.RawData.SequenceEqual(rawCertificate));
            }
        }

        /// <summary>
        /// A registration of the certificate whose usage shares a bit with keyUsageFlags; with
        /// acquiredOnly set, only one whose key is acquired.
        /// </summary>
        public int FindRegistrationIdByThumbprint(string thumbprint, bool acquiredOnly, int keyUsageFlags)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                throw new ArgumentNullException("thumbprint");
            }

            lock (this.registrations)
            {
                return this.registrations.FindIndex(r =>
                    string.Equals(r.Certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)
                    && (r.KeyUsage & keyUsageFlags) != 0
                    && (!acquiredOnly || r.Key != null));
            }
        }

        /// <summary>
        /// Opens the registered container (it must exist and hold the certificate's key) and keeps
        /// it open until ReleasePrivateKey; an acquired key stays as it is.
        /// </summary>
        public void AcquirePrivateKey(int registrationId, string pin)
        {
            lock (this.registrations)
            {
                Registration registration = this.Get(registrationId);
                if (registration.Key != null)
                {
                    return;
                }

                if (!CryptProvider.IsRsa(registration.ProviderType) && !CryptProvider.IsDss(registration.ProviderType)
                    || !string.IsNullOrEmpty(registration.ProviderName)
                        && CryptProvider.DeriveTypeFromName(registration.ProviderName) != registration.ProviderType)
                {
                    throw new CryptographicException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Криптопровайдер \"{0}\" типа {1} не установлен",
                        registration.ProviderName,
                        registration.ProviderType));
                }

                var parameters = new CspParameters(registration.ProviderType, registration.ProviderName, registration.ContainerName)
                {
                    Flags = CspProviderFlags.UseExistingKey
                        | (registration.MachineKeySet ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags),
                };
                if (!string.IsNullOrEmpty(pin))
                {
                    parameters.KeyPassword = ToSecureString(pin);
                }

                AsymmetricAlgorithm key = CryptProvider.IsRsa(registration.ProviderType)
                    ? (AsymmetricAlgorithm)new RSACryptoServiceProvider(parameters)
                    : new DSACryptoServiceProvider(parameters);
                if (!IsKeyOf(key, registration.Certificate))
                {
                    Close(key);
                    throw new CryptographicException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Ключ в контейнере \"{0}\" не соответствует сертификату",
                        registration.ContainerName));
                }

                registration.Key = key;
            }
        }

        public bool PrivateKeyAcquired(int registrationId)
        {
            lock (this.registrations)
            {
                return this.Get(registrationId).Key != null;
            }
        }

        /// <summary>
        /// Closes the key; the container and the usage flags stay.
        /// </summary>
        public void ReleasePrivateKey(int registrationId)
        {
            lock (this.registrations)
            {
                Registration registration = this.Get(registrationId);
                if (registration.Key != null)
                {
                    Close(registration.Key);
                    registration.Key = null;
                }
            }
        }

        public int GetKeyUsage(int registrationId)
        {
            lock (this.registrations)
            {
                return this.Get(registrationId).KeyUsage;
            }
        }

        public void SetKeyUsage(int registrationId, int keyUsage)
        {
            lock (this.registrations)
            {
                this.Get(registrationId).KeyUsage = keyUsage;
            }
        }

        /// <summary>
        /// Signs a TBSCertificate or TBSCertList with the acquired key and the registration's hash:
        /// SEQUENCE { tbs, its signature AlgorithmIdentifier, BIT STRING signature }.
        /// </summary>
        public byte[] SignAndEncode(int registrationId, byte[] encodedTbs)
        {
            if (encodedTbs == null || encodedTbs.Length == 0)
            {
                throw new ArgumentNullException("encodedTbs");
            }

            Asn1Encodable algorithm;
            try
            {
                // The signature field is the first SEQUENCE of either structure: after version and
                // serial number in a TBSCertificate, after the optional version in a TBSCertList.
                Asn1Sequence tbs = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(encodedTbs));
                algorithm = tbs.Cast<Asn1Encodable>().Take(3).First(e => e is Asn1Sequence);
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Подписываемые данные не являются TBSCertificate или TBSCertList", exception);
            }

            string algorithmOid = DerObjectIdentifier.GetInstance(((Asn1Sequence)algorithm)[0]).Id;
            byte[] signature;
            lock (this.registrations)
            {
                Registration registration = this.GetAcquired(registrationId);
                string hashOid = OidInfoFinder.GetHashOid(registration.HashAlgorithm).Value;
                string expected;
                SignatureOids.TryGetValue((registration.Key is RSA ? "RSA|" : "DSA|") + hashOid, out expected);
                if (expected != algorithmOid)
                {
                    throw new CryptographicException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Алгоритм подписи {0} не соответствует ключу и алгоритму хэширования {1}",
                        algorithmOid,
                        hashOid));
                }

                signature = Sign(registration.Key, hashOid, encodedTbs);
            }

            byte[] tail = algorithm.GetDerEncoded().Concat(new DerBitString(signature).GetDerEncoded()).ToArray();
            return DerHeader(0x30, encodedTbs.Length + tail.Length).Concat(encodedTbs).Concat(tail).ToArray();
        }

        /// <summary>
        /// Signs a CMS SignedData with the acquired key and the registration's hash, keeping its
        /// content, certificates and CRLs and adding the CA certificate; other content is signed
        /// as a CMC response (id-cct-PKIResponse). BouncyCastle encodes it with the key read from
        /// the container.
        /// </summary>
        public byte[] SignCms(int registrationId, byte[] encodedCms)
        {
            if (encodedCms == null || encodedCms.Length == 0)
            {
                throw new ArgumentNullException("encodedCms");
            }

            string contentType = PkiResponseOid;
            byte[] content = encodedCms;
            var certificates = new List<Org.BouncyCastle.X509.X509Certificate>();
            IX509Store crls = null;
            CmsSignedData signedData = TryReadSignedData(encodedCms);
            if (signedData != null && signedData.SignedContent != null)
            {
                contentType = signedData.SignedContentType.Id;
                var stream = new System.IO.MemoryStream();
                signedData.SignedContent.Write(stream);
                content = stream.ToArray();
                certificates.AddRange(signedData.GetCertificates("Collection").GetMatches(null).Cast<Org.BouncyCastle.X509.X509Certificate>());
                crls = signedData.GetCrls("Collection");
            }

            var generator = new CmsSignedDataGenerator();
            lock (this.registrations)
            {
                Registration registration = this.GetAcquired(registrationId);
                var rsa = registration.Key as RSA;
                AsymmetricKeyParameter key = rsa != null
                    ? DotNetUtilities.GetRsaKeyPair(rsa).Private
                    : DotNetUtilities.GetDsaKeyPair((DSA)registration.Key).Private;
                Org.BouncyCastle.X509.X509Certificate certificate = DotNetUtilities.FromX509Certificate(registration.Certificate);
                generator.AddSigner(key, certificate, OidInfoFinder.GetHashOid(registration.HashAlgorithm).Value);
                if (!certificates.Contains(certificate))
                {
                    certificates.Add(certificate);
                }
            }

            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(certificates)));
            if (crls != null)
            {
                generator.AddCrls(crls);
            }

            return generator.Generate(contentType, new CmsProcessableByteArray(content), true).GetEncoded();
        }

        /// <summary>
        /// Installs the CRL in the machine's intermediate CA store, where Windows keeps CRLs and
        /// chain building looks for them.
        /// </summary>
        public void InstallCrlToStore(byte[] rawCrl)
        {
            if (rawCrl == null || rawCrl.Length == 0)
            {
                throw new ArgumentNullException("rawCrl");
            }

            using (var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                X509StoreUtility.AddCrlToStore(store, new X509Crl(rawCrl));
            }
        }

        /// <summary>
        /// The serialized schedule of the Task Scheduler task, or null when there is none.
        /// </summary>
        public string RetrieveSchedule(string taskName)
        {
            CryptoPro.Schedule.Schedule schedule = CryptoPro.Schedule.CrlPublicationTaskScheduler.Create().GetScheduleOrDefault(taskName);
            return schedule == null ? null : schedule.Serialize();
        }

        /// <summary>
        /// Gives the CRL publication task its new schedule (reason 1: the base CRL task, 2: the
        /// delta CRL task); RetrieveSchedule returns it from then on.
        /// </summary>
        public void UpdateSchedule(string taskName, string authorityName, int reason, string serializedSchedule)
        {
            var schedule = new CryptoPro.Schedule.Schedule();
            schedule.Deserialize(serializedSchedule);
            CryptoPro.Schedule.CrlPublicationTaskScheduler.Create().RenewSchedule(taskName, authorityName, schedule, reason == 2);
        }

        private static CmsSignedData TryReadSignedData(byte[] encoded)
        {
            try
            {
                return new CmsSignedData(encoded);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Sign(AsymmetricAlgorithm key, string hashOid, byte[] data)
        {
            var rsa = key as RSACryptoServiceProvider;
            if (rsa != null)
            {
                return rsa.SignData(data, hashOid);
            }

            // DSACryptoServiceProvider signs SHA-1 only (checked above) and gives r || s; X.509
            // wants SEQUENCE { r INTEGER, s INTEGER }.
            byte[] rs = ((DSACryptoServiceProvider)key).SignData(data);
            int half = rs.Length / 2;
            return new DerSequence(
                new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, 0, half)),
                new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, half, half))).GetDerEncoded();
        }

        private static bool IsKeyOf(AsymmetricAlgorithm key, X509Certificate2 certificate)
        {
            var rsa = key as RSA;
            var certificateRsa = certificate.PublicKey.Key as RSA;
            if (rsa != null)
            {
                return certificateRsa != null
                    && rsa.ExportParameters(false).Modulus.SequenceEqual(certificateRsa.ExportParameters(false).Modulus)
                    && rsa.ExportParameters(false).Exponent.SequenceEqual(certificateRsa.ExportParameters(false).Exponent);
            }

            var certificateDsa = certificate.PublicKey.Key as DSA;
            return certificateDsa != null
                && ((DSA)key).ExportParameters(false).Y.SequenceEqual(certificateDsa.ExportParameters(false).Y);
        }

        /// <summary>
        /// Closes the CSP object and leaves its container on disk.
        /// </summary>
        private static void Close(AsymmetricAlgorithm key)
        {
            var rsa = key as RSACryptoServiceProvider;
            if (rsa != null)
            {
                rsa.PersistKeyInCsp = true;
            }

            var dsa = key as DSACryptoServiceProvider;
            if (dsa != null)
            {
                dsa.PersistKeyInCsp = true;
            }

            key.Dispose();
        }

        private static SecureString ToSecureString(string value)
        {
            var secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        private static byte[] DerHeader(byte tag, int length)
        {
            if (length < 0x80)
            {
                return new[] { tag, (byte)length };
            }

            var bytes = new List<byte>();
            for (int rest = length; rest > 0; rest >>= 8)
            {
                bytes.Insert(0, (byte)rest);
            }

            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            bytes.Insert(0, tag);
            return bytes.ToArray();
        }

        private Registration Get(int registrationId)
        {
            if (registrationId < 0 || registrationId >= this.registrations.Count)
            {
                throw new ArgumentOutOfRangeException("registrationId", registrationId, "Регистрация ключа не найдена");
            }

            return this.registrations[registrationId];
        }

        private Registration GetAcquired(int registrationId)
        {
            Registration registration = this.Get(registrationId);
            if (registration.Key == null)
            {
                throw new InvalidOperationException("Закрытый ключ не загружен");
            }

            return registration;
        }

        private sealed class Registration
        {
            public X509Certificate2 Certificate;
            public string ContainerName;
            public string ProviderName;
            public int ProviderType;
            public bool MachineKeySet;
            public int HashAlgorithm;
            public int KeyUsage;
            public AsymmetricAlgorithm Key;
        }
    }
}
