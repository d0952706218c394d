/*
 * Tests the CA's signing-key lifecycle against fresh CAs built by TestRootAuthority. This covers
 * importing CA certificates as SSTs, loading and releasing private keys, usage controls, state and
 * count queries, signing raw TBS data, renewal, and container naming. TestRootAuthority creates
 * the CA and its administrator, makes RSA keys in machine-store CSP containers and builds
 * self-signed CA certificates with BouncyCastle. It also wraps each transaction call in its own
 * CertScriptScope. It records every container and certificate it makes, so its Dispose can clear
 * them from the Root store and the CSP, along with CRLs the CA left behind. Tests register their
 * CAs through Track, so cleanup runs even when an assertion fails.
 */
namespace Security.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.CertEncode;
    using CryptoPro.ComTypes;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Extension;
    using Xunit;
    using BcExtensions = Org.BouncyCastle.Asn1.X509.X509Extensions;

    /// <summary>
    /// CA signing keys and certificates, each transaction run through CertScriptScope&lt;T&gt;.Create
    /// on a root CA brought up by TestRootAuthority.
    /// </summary>
    public class KeysTests : IDisposable
    {
        /// <summary>
        /// HRESULT expected from GetStatusCode for a version whose key period has ended. unchecked
        /// lets the 0x8… literal wrap to its negative int value.
        /// </summary>
        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);

        /// <summary>
        /// Every CA registered by Track, disposed in order by Dispose.
        /// </summary>
        private readonly List<TestRootAuthority> authorities = new List<TestRootAuthority>();

        public void Dispose()
        {
            this.authorities.ForEach(a => a.Dispose());
        }

        [Fact]
        public void ImportAuthorityCertificate_Sst_StoresTheCertificateWithItsKeyAndTrustsIt()
        {
            // Create(false) leaves version 0 empty, so the test imports it itself.
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));

            // Import returns the version the certificate receives: 0 here, and 1 for the renewed
            // certificate in the next test.
            Assert.Equal(0, ca.Import(ca.Sst(ca.NewCertificate(0))));

            X509Certificate2 certificate;
            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(ca.Name))
            {
                SigningCert sc = s.Inner.Current.Repository.GetSigningCert(s.Inner.Current.Authority.AuthorityId, 0);
                certificate = sc.SstCertificate.X509Certificate;
                // The SST must keep its link to the creating container through import and storage.
                Assert.Equal(ca.Container.KeyContainerName, sc.SstCertificate.CspParameters.KeyContainerName);
                Assert.Equal(AuthorityKeyUsage.CertificateSigning | AuthorityKeyUsage.CrlSigning, sc.KeyUsage);
            }

            Assert.Equal(ca.RawName, certificate.SubjectName.RawData);
            // After import, the certificate is expected in the machine Root store.
            // TestRootAuthority.Dispose removes it from there again.
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadOnly);
                Assert.NotEmpty(root.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
        }

        [Fact]
        public void ImportAuthorityCertificate_PendingRenewal_CompletesTheRequestWithItsNewKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            ca.Import(ca.Sst(ca.NewCertificate(0)));

            // The new key lives in its own container, tracked for deletion like the first.
            CspParameters newKey = ca.NewContainer();
            short certVersion, keyVersion;
            using (var s = CertScriptScope<RenewingRequestTransaction>.Create(ca.Name))
            {
                AuthPerson person = s.Inner.Current.Repository.GetAuthPerson(s.Inner.Current.Authority.AuthorityId, ca.Name, TestRootAuthority.Account);
                // Registering a renewal creates the pending row for the next version. Its
                // certificate and key version ids are read for the CA Version below.
                SigningCert pending = s.Inner.RegisterRenewingRequest(person.AuthPersonId);
                certVersion = pending.CertVersionId;
                keyVersion = pending.PrivateKeyVersionId;

                // The administrator's tool keeps the new key's link in the pending row, as a
                // certificate request tool keeps it with the request.
                pending.RawSst = ca.Sst(ca.NewCertificate(0, newKey), newKey);
                pending.HashAlgorithm = s.Inner.Current.Settings.CSP.HashAlgorithm;
            }

            // With both versions at 1, the packed value is 0x10001, one version in each 16-bit
            // half.
            int caVersion = RenewingRequestComposer.CreateCAVersionExtension(keyVersion, certVersion).CAVersion;
            X509Certificate2 renewed = ca.NewCertificate(caVersion, newKey);

            // The renewed certificate carries that CA Version and the new key. Import is expected
            // to complete the pending row as version 1.
            Assert.Equal(1, ca.Import(renewed.RawData));

            using (var s = CertScriptScope<GetCACertVersionTransaction>.Create(ca.Name))
            {
                // Each version row is turned back into its packed CA Version, giving 0 and then
                // 0x10001.
                Assert.Equal(new[] { 0, 0x10001 }, s.Inner.Run().Select(r => r.ToCAVersion()));
            }

            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(ca.Name))
            {
                SigningCert sc = s.Inner.Current.Repository.GetSigningCert(s.Inner.Current.Authority.AuthorityId, 1);
                // Completing the row clears its pending-renewal flag.
                Assert.False(sc.RenewingRequest);
                Assert.Equal(renewed.RawData, sc.SstCertificate.X509Certificate.RawData);
                Assert.Equal(newKey.KeyContainerName, sc.SstCertificate.CspParameters.KeyContainerName);
            }
        }

        [Fact]
        public void ImportAuthorityCertificate_RefusesACertificateThatIsNotACA()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));

            // isCA false writes Basic Constraints with CA off, which import must refuse.
            var e = Assert.Throws<CryptographicException>(() => ca.Import(ca.Sst(ca.NewCertificate(0, isCA: false))));
            Assert.Contains("флаг CA не выставлен", e.Message);
        }

        [Fact]
        public void ImportAuthorityCertificate_RefusesASubjectOtherThanTheCAName()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));

            // Only the subject differs from the CA name; the issuer is the same altered name,
            // because NewCertificate self-signs.
            var e = Assert.Throws<CryptographicException>(() => ca.Import(ca.Sst(ca.NewCertificate(0, subject: new X500DistinguishedName("CN=Other, O=Test").RawData))));
            Assert.Contains("отличается от имени ЦС", e.Message);
        }

        [Fact]
        public void ImportAuthorityCertificate_RefusesDataInNoKnownFormat()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));

            Assert.Throws<ArgumentException>(() => ca.Import(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }));
        }

        [Fact]
        public void ImportAuthorityCertificate_RefusesAStoreCertificateWithoutItsKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // The certificate is added to the My store bare: it has no SST and no container link.
            X509Certificate2 certificate = ca.NewCertificate(0);
            using (var my = new X509Store(StoreLocation.LocalMachine))
            {
                my.Open(OpenFlags.ReadWrite);
                my.Add(certificate);
            }

            // The finally block removes the certificate from My even when an assertion fails, so
            // it does not affect later tests.
            try
            {
                var e = Assert.Throws<ArgumentException>(() => ca.Import(certificate.RawData));
                Assert.Contains("параметров CSP", e.Message);
            }
            finally
            {
                using (var my = new X509Store(StoreLocation.LocalMachine))
                {
                    my.Open(OpenFlags.ReadWrite);
                    my.Remove(certificate);
                }
            }
        }

        [Fact]
        public void AcquirePrivateKey_LoadsTheKeyForTheRequestedUsageOnly()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(ca.Name))
            {
                SigningCert sc = s.Inner.Current.Repository.GetSigningCert(s.Inner.Current.Authority.AuthorityId, 0);
                // Create() loads the key only for certificate signing, so CRL issuing must report
                // it as not acquired.
                Assert.True(AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCertificateIssuing(sc));
                Assert.False(AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCrlIssuing(sc));
            }
        }

        [Fact]
        public void AcquirePrivateKey_RefusesAnExpiredKeyAndDropsItsUsages()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // keyNotAfter adds a PrivateKeyUsagePeriod that ended yesterday, while the certificate
            // itself stays valid for five years.
            ca.Import(ca.Sst(ca.NewCertificate(0, keyNotAfter: DateTime.UtcNow.AddDays(-1))));

            var e = Assert.Throws<InvalidOperationException>(() => ca.Acquire(0, AuthorityKeyUsage.CertificateSigning));
            Assert.Equal("Срок действия закрытого ключа истек", e.Message);

            // After the refusal, both usages are switched off and no key is held.
            ISigningCertInfo info = ca.Info(0);
            Assert.False(info.CertificateSigning);
            Assert.False(info.CRLSigning);
            Assert.Equal(AuthorityKeyUsage.None, info.PrivateKeyAcquired);
        }

        [Fact]
        public void AcquirePrivateKey_RefusesAnExpiredCertificate()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // A notAfter one minute in the past. NewCertificate moves NotBefore 30 days back, so
            // the period stays well ordered.
            ca.Import(ca.Sst(ca.NewCertificate(0, notAfter: DateTime.UtcNow.AddMinutes(-1))));

            var e = Assert.Throws<CryptographicException>(() => ca.Acquire(0, AuthorityKeyUsage.CertificateSigning));
            Assert.Contains("просрочен", e.Message);
        }

        [Fact]
        public void AcquirePrivateKey_RefusesAProviderThisMachineLacks()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // Provider parameters the test expects this machine not to have. Only the SST link
            // names them, and no key is created.
            var gost = new CspParameters(80, "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", "gost-" + Guid.NewGuid().ToString("N"));
            ca.Import(ca.Sst(ca.NewCertificate(0), gost));

            var e = Assert.Throws<CryptographicException>(() => ca.Acquire(0, AuthorityKeyUsage.CertificateSigning));
            Assert.Contains("не установлен", e.Message);
        }

        [Fact]
        public void AcquirePrivateKey_RefusesASecondCertificateSigningKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            CspParameters second = ca.NewContainer();
            // Version 0x10001 uses a second key, while version 0's key is already loaded for
            // certificate signing by Create().
            ca.Import(ca.Sst(ca.NewCertificate(0x10001, second), second));

            var e = Assert.Throws<InvalidOperationException>(() => ca.Acquire(1, AuthorityKeyUsage.CertificateSigning));
            Assert.Contains("только одного ключа", e.Message);
        }

        [Fact]
        public void AcquirePrivateKey_RefusesAnAdministratorWhoDoesNotOwnTheKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            ca.Import(ca.Sst(ca.NewCertificate(0)));
            var name = new Name(false);
            // A second administrator is registered under OtherAccount; the key stays owned by
            // Account.
            name["CN"] = "Другой администратор";
            using (var s = CertScriptScope<NewAuthPersonTransaction>.Create(ca.Name))
            {
                s.Inner.Run(TestRootAuthority.OtherAccount, name);
            }

            IPrincipal saved = Thread.CurrentPrincipal;
            // Acquire runs under OtherAccount by swapping Thread.CurrentPrincipal. The finally
            // block restores the saved principal so later code on this thread keeps the original
            // identity.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(TestRootAuthority.OtherAccount), new string[0]);
            try
            {
                var e = Assert.Throws<InvalidOperationException>(() => ca.Acquire(0, AuthorityKeyUsage.CertificateSigning));
                Assert.Contains("только владельцу ключа", e.Message);
            }
            finally
            {
                Thread.CurrentPrincipal = saved;
            }
        }

        [Fact]
        public void ReleasePrivateKey_UnloadsTheKeyWhenNoUsageRemains()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            using (var s = CertScriptScope<ReleasePrivateKeyTransaction>.Create(ca.Name))
            {
                // Releases only the certificate-signing usage that Create() had loaded.
                s.Inner.Run(0, AuthorityKeyUsage.CertificateSigning);
            }

            // The key is unloaded, but the usage stays enabled.
            Assert.Equal(AuthorityKeyUsage.None, ca.Info(0).PrivateKeyAcquired);
            Assert.True(ca.Info(0).CertificateSigning);
        }

        [Fact]
        public void ControlSigningCert_DisablesAndReenablesEachUsage()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            ca.Control(SigningCertControls.DisableCertificateSigning);
            ISigningCertInfo info = ca.Info(0);
            Assert.False(info.CertificateSigning);
            // Disabling certificate signing also unloads the key that Create() had loaded for it.
            Assert.Equal(AuthorityKeyUsage.None, info.PrivateKeyAcquired);

            ca.Control(SigningCertControls.DisableCrlSigning);
            Assert.False(ca.Info(0).CRLSigning);

            // AcquirePrivateKey gives the certificate signing usage back, ReleasePrivateKey leaves
            // the usages as they are; neither loads a key.
            ca.Control(SigningCertControls.AcquirePrivateKey);
            Assert.True(ca.Info(0).CertificateSigning);
            ca.Control(SigningCertControls.ReleasePrivateKey);
            info = ca.Info(0);
            Assert.True(info.CertificateSigning);
            Assert.False(info.CRLSigning);
            Assert.Equal(AuthorityKeyUsage.None, info.PrivateKeyAcquired);
        }

        /// <summary>
        /// A certificate imported with all three issuing usages (as a cross certificate carries
        /// them) is preferred for issuing and issues ordinary certificates, not only its own.
        /// </summary>
        [Fact]
        public void CertRequest_OnAKeyWithAllThreeIssuingUsages_IssuesAnOrdinaryCertificate()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            using (var s = CertScriptScope<ImportAuthorityCertificateTransaction>.Create(ca.Name))
            {
                // The import passes explicit usages instead of the ones TestRootAuthority.Import
                // leaves to the transaction.
                s.Inner.Run(TestRootAuthority.Account, ca.Sst(ca.NewCertificate(0)), AuthorityKeyUsage.CRT_DIGITAL_SIGNATURE | AuthorityKeyUsage.CRT_CERT_SIGN | AuthorityKeyUsage.CRT_CRL_SIGN);
            }

            // The key is loaded for certificate signing before the policy is set and the request
            // submitted.
            ca.Acquire(0, AuthorityKeyUsage.CertificateSigning);
            IssuanceTests.SetPolicy(ca.Name);
            var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            // The PKCS#10 for a new 1024-bit RSA key is built in process with BouncyCastle instead
            // of openssl.
            byte[] request = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", key.Private), new X509Name("CN=x"), key.Public, null).GetDerEncoded();

            CertRequestTransaction tx = IssuanceTests.Submit(ca.Name, request, IssuanceTests.Attributes("User", "CN=Cross key user"));

            Assert.True(tx.RegDisposition == ReqDispositionId.Issued, tx.DispositionMessage);
            Assert.Equal("CN=Cross key user, O=Test, C=RU", new X509Certificate2(tx.EncodedCert).Subject);
        }

        [Fact]
        public void ControlSigningCert_DeleteRemovesTheCertificateAndUnloadsItsKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            ca.Control(SigningCertControls.DeleteSigningCert);

            // After deletion, version 0 has no info, the count is 0, and no version signs
            // certificates (-1).
            Assert.Null(ca.Info(0));
            Assert.Equal(0, ca.SigningCertCount());
            Assert.Equal(-1, ca.IssuingSigningCertVersion());
        }

        [Fact]
        public void GetSigningCertInfo_DescribesTheCertificateAndItsKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            ISigningCertInfo info = ca.Info(0);

            Assert.Equal(0, info.CertVersionId);
            Assert.Equal(0, info.CAVersion);
            Assert.Equal(Environment.MachineName + "\\" + TestRootAuthority.Account, info.AccountName, true);
            Assert.Equal(AuthorityKeyUsage.CertificateSigning, info.PrivateKeyAcquired);
            Assert.True(info.CertificateSigning);
            Assert.True(info.CRLSigning);
            Assert.Equal(TestRootAuthority.Provider, info.CspProvider);
            // 24 is PROV_RSA_AES, the type NewContainer uses.
            Assert.Equal(24, info.CspProviderType);
            Assert.True(info.CspMachineKeySet);
            // The SHA-256 hash and sha256WithRSAEncryption signature OIDs.
            Assert.Equal("2.16.840.1.101.3.4.2.1", info.CspHashAlgorithmOid);
            Assert.Equal("1.2.840.113549.1.1.11", info.CspSigningAlgorithmOid);
            // The stored certificate must be byte-identical to the one Create() imported.
            Assert.Equal(ca.Certificate.RawData, info.GetRawCertificate());
        }

        [Fact]
        public void GetSigningCertCount_IsTheHighestVersionPlusOne()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // With nothing imported, the count is 0. Count = highest version + 1 gives 1 after
            // version 0.
            Assert.Equal(0, ca.SigningCertCount());

            ca.Import(ca.Sst(ca.NewCertificate(0)));

            Assert.Equal(1, ca.SigningCertCount());
        }

        [Fact]
        public void GetSigningCertState_TellsNewGoodExpiredAndKeyExpired()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            // Version 1's certificate expired a minute ago.
            ca.Import(ca.Sst(ca.NewCertificate(0x10001, notAfter: DateTime.UtcNow.AddMinutes(-1))));
            // Version 2's certificate is valid, but its key period ended yesterday.
            ca.Import(ca.Sst(ca.NewCertificate(0x20002, keyNotAfter: DateTime.UtcNow.AddDays(-1))));

            using (var s = CertScriptScope<GetSigningCertStateTransaction>.Create(ca.Name))
            {
                Assert.Equal(SigningCertDispositionId.Good, s.Inner.GetState(0));
                Assert.Equal(SigningCertDispositionId.CertExpired, s.Inner.GetState(1));
                // An ended key period is reported as CertRevoked, with CERT_E_EXPIRED as the
                // status code instead of a state of its own.
                Assert.Equal(SigningCertDispositionId.CertRevoked, s.Inner.GetState(2));
                Assert.Equal(CERT_E_EXPIRED, s.Inner.GetStatusCode(2));
                // Version 3, one past the last imported version, is expected to be New.
                Assert.Equal(SigningCertDispositionId.New, s.Inner.GetState(3));
            }
        }

        [Fact]
        public void GetIssuingSigningCertVersion_IsTheVersionWhoseKeySignsCertificates()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            ca.Import(ca.Sst(ca.NewCertificate(0)));
            // An imported but unloaded key gives -1; loading it for certificate signing makes
            // version 0 the answer.
            Assert.Equal(-1, ca.IssuingSigningCertVersion());

            ca.Acquire(0, AuthorityKeyUsage.CertificateSigning);

            Assert.Equal(0, ca.IssuingSigningCertVersion());
        }

        [Fact]
        public void SignAndEncode_SignsATbsCertificateWithTheLoadedKey()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            byte[] tbs = NewTbsCertificate(ca.Certificate);

            byte[] encoded;
            using (var s = CertScriptScope<SignAndEncodeTransaction>.Create(ca.Name))
            {
                SigningCert sc = s.Inner.Current.Repository.GetSigningCert(s.Inner.Current.Authority.AuthorityId, 0);
                encoded = s.Inner.Run(sc.SigningCertId, tbs);
            }

            var issued = new X509CertificateParser().ReadCertificate(encoded);
            // The output must carry the given TBS bytes unchanged, with only the signature
            // algorithm and signature added.
            Assert.Equal(tbs, issued.GetTbsCertificate());
            Assert.Equal("1.2.840.113549.1.1.11", issued.SigAlgOid);
            // The signature must verify with the CA certificate's public key.
            issued.Verify(DotNetUtilities.GetRsaPublicKey((RSA)ca.Certificate.PublicKey.Key));
        }

        [Fact]
        public void SignAndEncode_IsRefusedWhileTheKeyIsNotLoaded()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            X509Certificate2 certificate = ca.NewCertificate(0);
            ca.Import(ca.Sst(certificate));

            using (var s = CertScriptScope<SignAndEncodeTransaction>.Create(ca.Name))
            {
                SigningCert sc = s.Inner.Current.Repository.GetSigningCert(s.Inner.Current.Authority.AuthorityId, 0);
                // The certificate is imported but never acquired, so signing must be refused.
                var e = Assert.Throws<InvalidOperationException>(() => s.Inner.Run(sc.SigningCertId, NewTbsCertificate(certificate)));
                Assert.Equal("Ключ не загружен", e.Message);
            }
        }

        [Fact]
        public void CryptoProContainerName_NamesTheCAThePersonAndTheNextIndex()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(ca.Name))
            {
                AuthPerson person = s.Inner.Current.Repository.GetAuthPerson(s.Inner.Current.Authority.AuthorityId, ca.Name, TestRootAuthority.Account);
                // For a CA named N, on machine M, run by user u, the expected name is N(M_u)(2).
                string expected = string.Format("{0}({1}_{2})(2)", ca.Name, Environment.MachineName, TestRootAuthority.Account);

                // Compared case-insensitively; a negative index must throw an ArgumentException or
                // a subtype.
                Assert.Equal(expected, CryptoProContainerNameProvider.CreateContainerName(s.Inner.Current, person), true);
                Assert.ThrowsAny<ArgumentException>(() => CryptoProContainerNameProvider.GetContainerName(s.Inner.Current.Authority, person, -1));
            }
        }

        private static byte[] NewTbsCertificate(X509Certificate2 issuer)
        {
            var generator = new V3TbsCertificateGenerator();
            // Serial 42, a 30-day period and sha256WithRSAEncryption, the algorithm the signing
            // test then expects in the output.
            generator.SetSerialNumber(new DerInteger(42));
            generator.SetSignature(new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance));
            // The issuer is copied from the CA certificate's raw subject, so it matches byte for
            // byte.
            generator.SetIssuer(X509Name.GetInstance(Asn1Object.FromByteArray(issuer.SubjectName.RawData)));
            generator.SetSubject(new X509Name("CN=Leaf"));
            generator.SetStartDate(new Time(DateTime.UtcNow));
            generator.SetEndDate(new Time(DateTime.UtcNow.AddDays(30)));
            using (var leaf = new RSACryptoServiceProvider(1024))
            {
                // Only the leaf's public key enters the TBS; its private key is never used.
                generator.SetSubjectPublicKeyInfo(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(leaf)));
            }

            return generator.GenerateTbsCertificate().GetDerEncoded();
        }

        private TestRootAuthority Track(TestRootAuthority authority)
        {
            // Registers the CA for Dispose and returns it, so creation and tracking fit in one
            // expression.
            this.authorities.Add(authority);
            return authority;
        }

        [Fact]
        public void RenewingRequest_RegistersTheNextVersionAndComposesTheTemplateExtensions()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            using (var s = CertScriptScope<RenewingRequestTransaction>.Create(ca.Name))
            {
                AuthPerson person = s.Inner.Current.Repository.GetAuthPerson(s.Inner.Current.Authority.AuthorityId, ca.Name, TestRootAuthority.Account);
                SigningCert pending = s.Inner.RegisterRenewingRequest(person.AuthPersonId);
                var navigator = s.Inner.Current.Navigator;
                // Called with no template and the CA's raw name as both names. The tests expect
                // template CA for this flag pair, SubCA when TemplateSubCA is named, and CrossCA
                // for the other flag pair.
                X509ExtensionCollection root = RenewingRequestComposer.GetTemplateExtensions(null, navigator, ca.RawName, ca.RawName, true, false);

                // The next version after 0 is 1, for both the certificate and the key.
                Assert.Equal(new[] { 1, 1 }, new int[] { pending.CertVersionId, pending.PrivateKeyVersionId });
                Assert.True(pending.RenewingRequest);
                // A pending row carries only PublicKeyEncipherment until it is completed.
                Assert.Equal(AuthorityKeyUsage.PublicKeyEncipherment, pending.KeyUsage);
                Assert.Equal(0x10001, RenewingRequestComposer.CreateCAVersionExtension(pending.PrivateKeyVersionId, pending.CertVersionId).CAVersion);
                Assert.Equal("CA", new X509EnrollCertTypeExtension(root["1.3.6.1.4.1.311.20.2"], false).CertificateTemplateName);
                // The CA template's extensions are expected to include a Subject Alternative Name.
                Assert.NotNull(root["2.5.29.17"]);
                Assert.Equal("SubCA", new X509EnrollCertTypeExtension(RenewingRequestComposer.GetTemplateExtensions(RenewingRequestComposer.TemplateSubCA, navigator, ca.RawName, ca.RawName, false, false)["1.3.6.1.4.1.311.20.2"], false).CertificateTemplateName);
                Assert.Equal("CrossCA", new X509EnrollCertTypeExtension(RenewingRequestComposer.GetTemplateExtensions(null, navigator, ca.RawName, ca.RawName, false, true)["1.3.6.1.4.1.311.20.2"], false).CertificateTemplateName);
            }
        }
    }

    /// <summary>
    /// A root CA brought up as the administrator's tool does it: NewAuthority, an authorised person
    /// (the account running the tests), a key pair in a CSP container of the machine key set, the
    /// self-signed CA certificate (v3, subject = the CA's base name, Basic Constraints CA, Key
    /// Usage keyCertSign | cRLSign, CA Version), imported as an SST that links it to the container,
    /// and its key loaded for certificate signing. Dispose removes the CA certificates from the
    /// machine's Root store and deletes the containers.
    /// </summary>
    internal sealed class TestRootAuthority : IDisposable
    {
        internal const string Provider = "Microsoft Enhanced RSA and AES Cryptographic Provider";

        /// <summary>
        /// The account running the tests, which becomes the CA administrator in Create.
        /// </summary>
        internal static readonly string Account = Environment.UserName;

        /// <summary>A second account of this machine (present on Windows and on Unix).</summary>
        internal static readonly string OtherAccount = Environment.OSVersion.Platform == PlatformID.Unix ? "daemon" : "Administrator";

        /// <summary>
        /// Every container NewContainer made; Dispose deletes each key.
        /// </summary>
        private readonly List<CspParameters> containers = new List<CspParameters>();

        /// <summary>
        /// Every certificate NewCertificate made; Dispose removes each from the machine Root store.
        /// </summary>
        private readonly List<X509Certificate2> certificates = new List<X509Certificate2>();

        /// <summary>
        /// Private, so instances come only from Create, which sets Name and RawName.
        /// </summary>
        private TestRootAuthority()
        {
        }

        public string Name { get; private set; }

        /// <summary>
        /// DER of the CA name returned by CreateAuthority. It is the default subject and issuer for
        /// new certificates and the match key for CRL cleanup.
        /// </summary>
        public byte[] RawName { get; private set; }

        /// <summary>The first key's container.</summary>
        public CspParameters Container { get; private set; }

        /// <summary>The certificate imported as version 0 by Create(true).</summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// A new root CA with its administrator and a key; with importAndLoad, its certificate is
        /// imported as version 0 and the key loaded for certificate signing.
        /// </summary>
        public static TestRootAuthority Create(bool importAndLoad = true)
        {
            var authority = new TestRootAuthority { Name = LifecycleTests.UniqueName("Keys CA") };
            // RawName is taken from CreateAuthority's return value, not re-encoded from Name.
            authority.RawName = LifecycleTests.CreateAuthority(authority.Name);
            var name = new Name(false);
            name["CN"] = "Администратор ЦС";
            // The administrator is registered before any key exists, because Import and Acquire
            // run as Account.
            using (var s = CertScriptScope<NewAuthPersonTransaction>.Create(authority.Name))
            {
                s.Inner.Run(Account, name);
            }

            try
            {
                // Failures after the CA exists dispose it before rethrowing, because the caller
                // never gets an instance to track.
                authority.Container = authority.NewContainer();
                if (importAndLoad)
                {
                    // The order matters: the certificate is created, its SST imported as version
                    // 0, and only then can version 0's key be acquired.
                    authority.Certificate = authority.NewCertificate(0);
                    authority.Import(authority.Sst(authority.Certificate));
                    authority.Acquire(0, AuthorityKeyUsage.CertificateSigning);
                }
            }
            catch
            {
                authority.Dispose();
                throw;
            }

            return authority;
        }

        /// <summary>
        /// A new RSA key pair of 2048 bits in a container of the machine key set.
        /// </summary>
        public CspParameters NewContainer()
        {
            // A random container name in the machine key set, using the AES-capable RSA provider.
            var container = new CspParameters(CryptProvider.PROV_RSA_AES, Provider, "keys-tests-" + Guid.NewGuid().ToString("N"))
            {
                Flags = CspProviderFlags.UseMachineKeyStore,
            };

            // Building the provider with these parameters creates the key; PersistKeyInCsp keeps
            // it in the container after disposal.
            using (var rsa = new RSACryptoServiceProvider(2048, container))
            {
                rsa.PersistKeyInCsp = true;
            }

            this.containers.Add(container);
            return container;
        }

        /// <summary>
        /// A CA certificate for the key in the container (the first one by default), self-signed
        /// with SHA-256, valid from ten minutes ago.
        /// </summary>
        public X509Certificate2 NewCertificate(
            int caVersion,
            CspParameters container = null,
            bool isCA = true,
            byte[] subject = null,
            DateTime? notAfter = null,
            DateTime? keyNotAfter = null)
        {
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair;
            // UseExistingKey makes a missing container throw instead of quietly creating a new
            // key.
            using (var rsa = new RSACryptoServiceProvider(OpenExisting(container ?? this.Container)))
            {
                keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
            }

            // The subject defaults to RawName and doubles as the issuer, so the certificate is
            // self-signed.
            X509Name name = X509Name.GetInstance(Asn1Object.FromByteArray(subject ?? this.RawName));
            DateTime notBefore = DateTime.UtcNow.AddMinutes(-10);
            var generator = new X509V3CertificateGenerator();
            // A random 64-bit value plus one, so the serial is at least 1 and never zero.
            generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(64, new SecureRandom()).Add(Org.BouncyCastle.Math.BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // When notAfter is given, NotBefore moves 30 days back. For example, notAfter one
            // minute ago gives NotBefore 30 days and ten minutes ago.
            generator.SetNotBefore(notBefore.AddDays(notAfter.HasValue ? -30 : 0));
            generator.SetNotAfter(notAfter ?? DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(BcExtensions.BasicConstraints, true, new BasicConstraints(isCA));
            // Key usage is critical and also includes digitalSignature.
            generator.AddExtension(BcExtensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
            generator.AddExtension(BcExtensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(keyPair.Public));
            // The CA Version extension holds caVersion as a DER INTEGER, such as 0x10001 for a
            // renewal.
            generator.AddExtension(X509CAVersionExtension.CAVersionOid, false, new DerInteger(caVersion));
            if (keyNotAfter.HasValue)
            {
                // PrivateKeyUsagePeriod as implicit [0] notBefore and [1] notAfter, in
                // GeneralizedTime. It starts 30 days before the certificate's NotBefore.
                generator.AddExtension(BcExtensions.PrivateKeyUsagePeriod, false, new DerSequence(
                    new DerTaggedObject(false, 0, new DerGeneralizedTime(notBefore.AddDays(-30))),
                    new DerTaggedObject(false, 1, new DerGeneralizedTime(keyNotAfter.Value))));
            }

            var certificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private)).GetEncoded());
            // Recorded so Dispose removes it from the Root store, where an import places it.
            this.certificates.Add(certificate);
            return certificate;
        }

        /// <summary>
        /// The certificate as an SST that links it to its key container (the first one by default).
        /// </summary>
        public byte[] Sst(X509Certificate2 certificate, CspParameters container = null)
        {
            // The container link is attached to the certificate object, and the SST is encoded
            // from that object next.
            PkiObjectContainer.SetCertificatePrivateKey(certificate, container ?? this.Container);
            return new SstCertificate(certificate).Encode();
        }

        public int Import(byte[] raw)
        {
            using (var s = CertScriptScope<ImportAuthorityCertificateTransaction>.Create(this.Name))
            {
                // Imports as Account, the registered administrator, and returns the assigned
                // version.
                return s.Inner.Run(Account, raw);
            }
        }

        public void Acquire(int certVersionId, AuthorityKeyUsage usage)
        {
            using (var s = CertScriptScope<AcquirePrivateKeyTransaction>.Create(this.Name))
            {
                // The second argument is always null here.
                s.Inner.Run(certVersionId, null, usage);
            }
        }

        public void Control(SigningCertControls action)
        {
            using (var s = CertScriptScope<ControlSigningCertTransaction>.Create(this.Name))
            {
                // Control always acts on version 0.
                s.Inner.Run(0, action);
            }
        }

        public ISigningCertInfo Info(int certVersionId)
        {
            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(this.Name))
            {
                return s.Inner.Run(certVersionId);
            }
        }

        public int SigningCertCount()
        {
            using (var s = CertScriptScope<GetSigningCertCountTransaction>.Create(this.Name))
            {
                return s.Inner.Run();
            }
        }

        public int IssuingSigningCertVersion()
        {
            using (var s = CertScriptScope<GetIssuingSigningCertVersionTransaction>.Create(this.Name))
            {
                return s.Inner.Run();
            }
        }

        public void Dispose()
        {
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                // Each certificate this instance created is removed from the machine Root store.
                root.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 certificate in this.certificates)
                {
                    root.Remove(certificate);
                }
            }

            // The CRLs its CA installed in the machine's CA store (Mono's folder) leave with it;
            // other tests may be writing or removing theirs there meanwhile.
            string store = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "certs", "CA");
            // Only CRL files whose issuer DER equals RawName are deleted; other CAs' CRLs stay.
            foreach (string file in System.IO.Directory.Exists(store) ? System.IO.Directory.GetFiles(store, "*.crl") : new string[0])
            {
                try
                {
                    // A file that vanishes or is unreadable raises IOException, and a half-written
                    // file raises CrlException. Both are skipped.
                    var crl = new X509CrlParser().ReadCrl(System.IO.File.ReadAllBytes(file));
                    if (crl != null && this.RawName.SequenceEqual(crl.IssuerDN.GetDerEncoded()))
                    {
                        System.IO.File.Delete(file);
                    }
                }
                catch (System.IO.IOException)
                {
                }
                catch (Org.BouncyCastle.Security.Certificates.CrlException)
                {
                }
            }

            foreach (CspParameters container in this.containers)
            {
                // Reopening each container with PersistKeyInCsp false deletes its key when the
                // provider is disposed.
                using (var rsa = new RSACryptoServiceProvider(OpenExisting(container)))
                {
                    rsa.PersistKeyInCsp = false;
                }
            }
        }

        private static CspParameters OpenExisting(CspParameters container)
        {
            // Returns a new CspParameters with UseExistingKey added, leaving the caller's object
            // unchanged.
            return new CspParameters(container.ProviderType, container.ProviderName, container.KeyContainerName)
            {
                Flags = container.Flags | CspProviderFlags.UseExistingKey,
            };
        }
    }
}
