/*
 * Tests of CA property and information queries. Each test brings up a root CA with
 * TestRootAuthority.Create and passes it through Track, so Dispose tears it down. The test adds
 * renewed certificates, cross certificates, configuration entries or CRLs, then reads them back
 * with GetCAPropertyTransaction, GetCertStatePropertyTransaction, GetCAInfoTransaction or
 * SubstituteUrlTransaction, each through its own CertScriptScope. Configure writes an entry to the
 * configured tree and Apply runs ApplyConfiguredSettings; RestartRequired reports whether the two
 * have diverged. Cross certificates are added to the machine's intermediate CA store and recorded,
 * so Dispose can remove them before disposing the authorities.
 */
namespace Security.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.CertEncode;
    using CryptoPro.ComTypes;
    using CryptoPro.Configuration;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Xunit;

    /// <summary>
    /// CA properties and information: GetCAPropertyTransaction for each group of
    /// SimplePropertyId it serves, GetCertStatePropertyTransaction, GetCAInfoTransaction,
    /// SubstituteUrlTransaction and GetCertUrlsTransaction, each run through
    /// CertScriptScope&lt;T&gt;.Create on a root CA brought up by TestRootAuthority.
    /// </summary>
    public class PropertiesTests : IDisposable
    {
        /// <summary>
        /// The cast is unchecked because the hex literal is above int.MaxValue and must wrap to the
        /// negative int that the property returns.
        /// </summary>
        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);

        private readonly List<TestRootAuthority> authorities = new List<TestRootAuthority>();

        private readonly List<X509Certificate2> crossCertificates = new List<X509Certificate2>();

        public void Dispose()
        {
            // Cross certificates are removed from the machine store first, and then each authority
            // is disposed.
            using (var intermediate = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                intermediate.Open(OpenFlags.ReadWrite);
                this.crossCertificates.ForEach(intermediate.Remove);
            }

            this.authorities.ForEach(a => a.Dispose());
        }

        [Fact]
        public void GetCAProperty_Versions_AreThoseOfTheLibrary()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // Both version properties are expected to equal the assembly version of the library
            // that holds GetCAPropertyTransaction.
            string version = typeof(GetCAPropertyTransaction).Assembly.GetName().Version.ToString();

            Assert.Equal(version, Property(ca, SimplePropertyId.ProductVersion, 0));
            Assert.Equal(version, Property(ca, SimplePropertyId.CertServFileVersion, 0));
        }

        [Fact]
        public void GetCAProperty_ModuleLists_DescribeTheActiveExitAndPolicyModulesByIndex()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            // Before any exit module is active, the query at index 5 returns the text saying there
            // are no exit modules, rather than failing.
            Assert.Equal("Модули выхода отсутствуют", Property(ca, SimplePropertyId.ExitModules, 5));

            Configure(ca, string.Empty, "ActiveExitModules", new[] { "RecordingExitModule" });
            Configure(ca, string.Empty, "ActivePolicyModules", new[] { "UrlsPolicy" });
            Apply(ca);

            // Once the configured lists are applied, index 0 of the exit modules gives the
            // description of the one active module.
            Assert.Equal("Модуль выхода тестов: записывает события", Property(ca, SimplePropertyId.ExitModules, 0));
            // The built-in policies come first, the active modules after them.
            Assert.Equal("Определяет обработку запросов на сертификат для автономных ЦС Крипто-Про УЦ.", Property(ca, SimplePropertyId.PolicyModules, 0));
            // Index 2 is the active UrlsPolicy module, which comes after the built-in policies.
            Assert.Equal("Формирует расширения CRL Distribution Point и Authority Information Access", Property(ca, SimplePropertyId.PolicyModules, 2));
        }

        [Fact]
        public void GetCAProperty_ConfigValues_AreTheCANameItsServerAndItsParent()
        {
            string name = LifecycleTests.UniqueName("Props Sub CA");
            using (var s = CertScriptScope<NewAuthorityTransaction>.Create(name, true))
            {
                // A subordinate CA is created directly, with its parent given as "server\CA name",
                // so that ParentCA has a value to report.
                s.Inner.Run(new Name(new X500DistinguishedName("CN=\"" + name + "\", O=Test"), false), @"parent.pki.test\Parent CA", AuthorityType.Subordinate, null, new CspParameters(CryptProvider.PROV_RSA_AES), 0);
            }

            // Certtype is expected to return the CA's own name.
            Assert.Equal(name, Property(name, SimplePropertyId.Certtype, 0));
            Assert.Equal(@"parent.pki.test\Parent CA", Property(name, SimplePropertyId.ParentCA, 0));
            // CaServerName is the fully qualified DNS name of this machine, and SharedFolder is
            // empty for a CA created this way.
            Assert.Equal(CryptoPro.Shared.Computer.FullyQualifiedDnsName, Property(name, SimplePropertyId.CaServerName, 0));
            Assert.Equal(string.Empty, Property(name, SimplePropertyId.SharedFolder, 0));
        }

        [Fact]
        public void GetCAProperty_SanitizedNames_EscapeTheCANameAndCutItsShortForm()
        {
            // The apostrophe checks escaping, and the 50 extra characters make the sanitized name
            // long enough to be cut.
            string name = LifecycleTests.UniqueName("Props CA's") + " " + new string('x', 50);
            LifecycleTests.CreateAuthority(name);

            string sanitized = (string)Property(name, SimplePropertyId.SanitizedName, 0);
            string shortName = (string)Property(name, SimplePropertyId.SanitizedShortName, 0);

            // In the sanitized name, each apostrophe becomes "!0027".
            Assert.Equal(name.Replace("'", "!0027"), sanitized);
            // The short form keeps the first 51 characters of the sanitized name and appends "-"
            // and five digits.
            Assert.Matches("^" + sanitized.Substring(0, 51) + "-[0-9]{5}$", shortName);
        }

        [Fact]
        public void GetCAProperty_CACertificates_AreGivenByIndexWithTheirChains()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            CspParameters second = ca.NewContainer();
            X509Certificate2 renewed = ca.NewCertificate(0x10001, second);
            // The renewed certificate on its new key is imported, so the CA has two versions: 0 is
            // the original and 1 is the renewed one.
            ca.Import(ca.Sst(renewed, second));

            Assert.Equal(ca.Certificate.RawData, Property(ca, SimplePropertyId.CaCertificate, 0));
            Assert.Equal(renewed.RawData, Property(ca, SimplePropertyId.CaCertificate, 1));
            // An index past the last version returns null rather than throwing.
            Assert.Null(Property(ca, SimplePropertyId.CaCertificate, 2));
            // Version 1's chain is a PKCS #7 that holds only the renewed self-signed certificate.
            Assert.Equal(new[] { renewed.Thumbprint }, Certificates((byte[])Property(ca, SimplePropertyId.CaCertificateChain, 1)));
        }

        [Fact]
        public void GetCAProperty_CrossCertificates_AreThoseBetweenConsecutiveKeys()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            CspParameters second = ca.NewContainer();
            ca.Import(ca.Sst(ca.NewCertificate(0x10001, second), second));
            // The forward cross certificate certifies the new key with the old one, and the
            // backward one certifies the old key with the new one.
            X509Certificate2 forward = this.InstallCrossCertificate(ca, ca.Container, second);
            X509Certificate2 backward = this.InstallCrossCertificate(ca, second, ca.Container);

            // The forward cross certificate is reported at version 0, the issuing key, and the
            // backward one at version 1. The two other slots are null.
            Assert.Equal(forward.RawData, Property(ca, SimplePropertyId.CaForwardCrossCert, 0));
            Assert.Null(Property(ca, SimplePropertyId.CaBackwardCrossCert, 0));
            Assert.Null(Property(ca, SimplePropertyId.CaForwardCrossCert, 1));
            Assert.Equal(backward.RawData, Property(ca, SimplePropertyId.CaBackwardCrossCert, 1));
        }

        [Fact]
        public void GetCAProperty_Crls_AreTheNewestOfTheVersionWithTheirPublishStateAndChain()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            // Key version 0 is acquired for CRL signing before the CRLs are published.
            ca.Acquire(0, AuthorityKeyUsage.CrlSigning);
            byte[] crl;
            using (var s = CertScriptScope<PublishCrlsTransaction>.Create(ca.Name))
            {
                s.Inner.Run(true, false, false, null, null);
                Guid authorityId = s.Inner.Current.Authority.AuthorityId;
                // The newest CRL of this CA, the one with the highest Number, is the one CaCurCrl
                // is expected to return.
                crl = s.Inner.Current.Repository.Crls.Where(c => c.Authority.AuthorityId == authorityId).OrderByDescending(c => c.Number).First().RawCrl;
            }

            Assert.Equal(crl, Property(ca, SimplePropertyId.CaCurCrl, 0));
            Assert.Equal((int)CrlPublishIndications.CR_PUB_POSTPUBLISH, Property(ca, SimplePropertyId.CrlState, 0));
            // No delta CRL file path is reported, and the delta CRL state is 0.
            Assert.Empty((byte[])Property(ca, SimplePropertyId.ResDeltaCrlFilePath, 0));
            Assert.Equal(0, Property(ca, SimplePropertyId.DeltaCrlState, 0));

            byte[] crlChain = (byte[])Property(ca, SimplePropertyId.CaCertificateCrlChain, 0);
            Assert.Equal(new[] { ca.Certificate.Thumbprint }, Certificates(crlChain));
            // The chain is read with BouncyCastle's CMS types to reach the CRLs it carries next to
            // the certificates.
            var signedData = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Asn1Object.FromByteArray(crlChain)).Content);
            Assert.Equal(new[] { crl }, signedData.CRLs.Cast<Asn1Encodable>().Select(c => c.GetDerEncoded()));
        }

        [Fact]
        public void GetCAProperty_CertState_IsTheStatusCodeOfTheVersionsCheck()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            // A second version is added whose key not-after date was yesterday.
            ca.Import(ca.Sst(ca.NewCertificate(0x10001, keyNotAfter: DateTime.UtcNow.AddDays(-1))));

            Assert.Equal(0, Property(ca, SimplePropertyId.CaCertState, 0));
            // Version 0 reports status 0, and version 1 reports the expired-certificate status
            // code.
            Assert.Equal(CERT_E_EXPIRED, Property(ca, SimplePropertyId.CaCertState, 1));
        }

        [Fact]
        public void GetCAProperty_RestartRequired_WhileTheConfiguredSettingsAreNotApplied()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            Assert.Equal(0, Property(ca, SimplePropertyId.RestartRequired, 0));

            // A changed entry in the configured tree makes RestartRequired 1 until Apply runs
            // ApplyConfiguredSettings.
            Configure(ca, string.Empty, "ClockSkewMinutes", 20);
            Assert.Equal(1, Property(ca, SimplePropertyId.RestartRequired, 0));

            Apply(ca);
            Assert.Equal(0, Property(ca, SimplePropertyId.RestartRequired, 0));
        }

        [Fact]
        public void GetCAProperty_RefusesAPropertyItDoesNotServe()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));

            // The value 3 is not one of the properties the transaction serves, and the exception
            // names the propId parameter.
            var e = Assert.Throws<ArgumentOutOfRangeException>(() => Property(ca, (SimplePropertyId)3, 0));
            Assert.Equal("propId", e.ParamName);
        }

        [Fact]
        public void GetCertStateProperty_TellsTheStatesOfEachVersionsCertificateCrlAndCrossCertificates()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            ca.Acquire(0, AuthorityKeyUsage.CrlSigning);
            CspParameters second = ca.NewContainer();
            // The renewed certificate expired a minute ago, and a forward cross certificate is
            // installed from version 0 to version 1.
            ca.Import(ca.Sst(ca.NewCertificate(0x10001, second, notAfter: DateTime.UtcNow.AddMinutes(-1)), second));
            this.InstallCrossCertificate(ca, ca.Container, second);

            // Each array holds one state per version. The CRL state follows the certificate's. A
            // forward cross certificate exists only at version 0, so it is Valid there and New at
            // version 1. There is no backward one, so both backward states are New.
            Assert.Equal(new[] { SigningCertDispositionId.Valid, SigningCertDispositionId.CertExpired }, States(ca, CertStatePropId.CaCertState));
            Assert.Equal(new[] { SigningCertDispositionId.Valid, SigningCertDispositionId.CertExpired }, States(ca, CertStatePropId.CrlState));
            Assert.Equal(new[] { SigningCertDispositionId.Valid, SigningCertDispositionId.New }, States(ca, CertStatePropId.CaForwardCrossCertState));
            Assert.Equal(new[] { SigningCertDispositionId.New, SigningCertDispositionId.New }, States(ca, CertStatePropId.CaBackwardCrossCertState));
        }

        [Fact]
        public void GetCAInfo_SummarisesTheTypeCertificatesModulesAndReadiness()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            Configure(ca, string.Empty, "ActiveExitModules", new[] { "RecordingExitModule" });
            Apply(ca);

            CAInfo info;
            using (var s = CertScriptScope<GetCAInfoTransaction>.Create(ca.Name))
            {
                info = s.Inner.Run();
            }

            Assert.False(info.SubordinateCA);
            // For a root CA with one certificate and one configured exit module, CASignatureCerts
            // and ExitAlgorithms are both 1, and there are three policy algorithms.
            Assert.Equal(1, info.CASignatureCerts);
            Assert.Equal(1, info.ExitAlgorithms);
            Assert.Equal(3, info.PolicyAlgorithms);
            Assert.True(info.IsReadyForIssuing);
        }

        [Fact]
        public void SubstituteUrl_ReplacesTheTokensWithTheValuesOfTheVersion()
        {
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());
            CspParameters second = ca.NewContainer();
            X509Certificate2 renewed = ca.NewCertificate(0x10001, second);
            ca.Import(ca.Sst(renewed, second));

            string url;
            using (var s = CertScriptScope<SubstituteUrlTransaction>.Create(ca.Name))
            {
                // Version 1 is chosen, and its values fill the tokens in the template.
                url = s.Inner.Run(1).SubstituteUrl("2:http://%1/%3%4/%7%8%9-%17.crt");
            }

            // Spaces in the sanitized name appear as %20 in the substituted URL.
            string sanitized = new SanitizedName(ca.Name).ToString().Replace(" ", "%20");
            string keyId = new X509SubjectKeyIdentifierExtension(renewed.Extensions["2.5.29.14"], false).SubjectKeyIdentifier.ToLowerInvariant();
            // In the expected result, %1 becomes the server's DNS name, %3%4 and %7%8%9 each
            // become the sanitized name followed by "(1)", and %17 becomes the lowercase subject
            // key identifier of the renewed certificate. The "2:" prefix is dropped.
            Assert.Equal("http://" + CryptoPro.Shared.Computer.FullyQualifiedDnsName + "/" + sanitized + "(1)/" + sanitized + "(1)-" + keyId + ".crt", url);
        }

        [Fact]
        public void GetCertUrls_AnswersNoUrls()
        {
            // Called with no CA at all, the query returns an empty list.
            Assert.Empty(GetCertUrlsTransaction.Run(UrlsPropId.CertCdpUrls, 0));
        }

        private static object Property(TestRootAuthority ca, SimplePropertyId propId, int propIndex)
        {
            return Property(ca.Name, propId, propIndex);
        }

        private static object Property(string ca, SimplePropertyId propId, int propIndex)
        {
            using (var s = CertScriptScope<GetCAPropertyTransaction>.Create(ca))
            {
                return s.Inner.Run(propId, propIndex);
            }
        }

        private static SigningCertDispositionId[] States(TestRootAuthority ca, CertStatePropId propId)
        {
            using (var s = CertScriptScope<GetCertStatePropertyTransaction>.Create(ca.Name))
            {
                SigningCertDispositionIdCollection states = s.Inner.Run(propId);
                // The collection is copied into an array by index, so the whole sequence can be
                // compared in one assertion.
                return Enumerable.Range(0, states.Count).Select(i => states[i]).ToArray();
            }
        }

        private static void Configure(TestRootAuthority ca, string path, string name, object value)
        {
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca.Name))
            {
                s.Inner.Run(path, name, value);
            }
        }

        private static void Apply(TestRootAuthority ca)
        {
            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca.Name))
            {
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }
        }

        /// <summary>Thumbprints of the certificates of a PKCS #7.</summary>
        private static string[] Certificates(byte[] pkcs7)
        {
            var cms = new SignedCms();
            // The PKCS #7 is decoded, and the thumbprints are returned in the order its
            // certificates appear.
            cms.Decode(pkcs7);
            return cms.Certificates.Cast<X509Certificate2>().Select(c => c.Thumbprint).ToArray();
        }

        /// <summary>
        /// A cross certificate of the CA, for the key in one container signed with the key in the
        /// other, installed in the machine's CA store as the CA administrator would.
        /// </summary>
        private X509Certificate2 InstallCrossCertificate(TestRootAuthority ca, CspParameters issuerKey, CspParameters subjectKey)
        {
            // Issuer and subject are both the CA's own name, parsed from its raw encoding.
            X509Name name = X509Name.GetInstance(Asn1Object.FromByteArray(ca.RawName));
            var generator = new X509V3CertificateGenerator();
            // A random 64-bit value lies between 0 and 2^64-1, and adding one makes the serial at
            // least 1.
            generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(64, new SecureRandom()).Add(Org.BouncyCastle.Math.BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-10));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            // The certificate carries the subject container's public key, is marked as a CA by a
            // critical basic-constraints extension, and is signed with the issuer container's
            // private key.
            generator.SetPublicKey(Key(subjectKey).Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            var crossCertificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Key(issuerKey).Private)).GetEncoded());

            using (var intermediate = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                intermediate.Open(OpenFlags.ReadWrite);
                intermediate.Add(crossCertificate);
            }

            // The certificate is recorded, so Dispose removes it from the store.
            this.crossCertificates.Add(crossCertificate);
            return crossCertificate;
        }

        private static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair Key(CspParameters container)
        {
            // UseExistingKey makes the provider throw if the container has no key, instead of
            // creating a new one.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(container.ProviderType, container.ProviderName, container.KeyContainerName) { Flags = container.Flags | CspProviderFlags.UseExistingKey }))
            {
                return DotNetUtilities.GetRsaKeyPair(rsa);
            }
        }

        private TestRootAuthority Track(TestRootAuthority ca)
        {
            // The authority is recorded, so Dispose tears it down after the test.
            this.authorities.Add(ca);
            return ca;
        }
    }
}
