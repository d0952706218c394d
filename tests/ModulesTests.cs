/*
 * Exercises a certificate authority's policy and exit modules end to end against a single root CA
 * that the Authority class fixture builds once for the whole class. A test writes the settings its
 * module reads through Configure, then Issue or Submit writes the ActivePolicyModules list,
 * applies the configuration, makes a fresh request with openssl and submits it under template
 * "Any". Most tests compare the certificate issued with no module against the one issued with the
 * module. Configuration entries persist on the shared CA from one test to the next, so each test
 * writes every entry it depends on. RecordingExitModule gathers exit notifications in a static
 * list that the exit test clears and then checks.
 */
namespace Security.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.Configuration;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Xunit;

    /// <summary>
    /// The configured policy and exit modules: each module is named in the CA's
    /// ActivePolicyModules (or ActiveExitModules), resolved by that name through the unity section
    /// of App.config and reads its settings under PolicyModules\&lt;name&gt;; the same request is
    /// submitted without the module and with it.
    /// </summary>
    public class ModulesTests : IClassFixture<ModulesTests.Authority>, IDisposable
    {
        /// <summary>
        /// "Any": subject CN of the requester profile, one year, the template's key usage, the EKU
        /// as the request brings it. "CA": the root CA's own certificate.
        /// </summary>
        private const string Policy =
            "<Pki>" +
            "<Rdns><Rdn Name=\"CN\" Oid=\"2.5.4.3\"/></Rdns>" +
            "<Templates>" +
            "<Template Name=\"Any\" Id=\"1.2.643.2.2.46.1.9\">" +
            "<SubjectName><Rdn Oid=\"CN\"/></SubjectName>" +
            "<ValidityPeriod Value=\"1\" Units=\"Year\"/>" +
            "<Extension Oid=\"2.5.29.15\" AddAlways=\"true\"><Default KeyUsage=\"DigitalSignature\"/></Extension>" +
            "<Extension Oid=\"2.5.29.37\" AllowArbitraryValue=\"true\"/>" +
            "</Template>" +
            "<Template Name=\"CA\" Id=\"1.2.643.2.2.46.0.0\" RootCA=\"true\"/>" +
            "</Templates>" +
            "</Pki>";

        private const string ServerAuth = "1.3.6.1.5.5.7.3.1";

        private const string ClientAuth = "1.3.6.1.5.5.7.3.2";

        /// <summary>
        /// Passed as the module list, it writes an empty ActivePolicyModules entry, so the baseline
        /// certificate is issued with no policy module.
        /// </summary>
        private static readonly string[] NoModule = new string[0];

        /// <summary>
        /// The xUnit class fixture supplies the same instance to every test of the class, so
        /// entries written through it stay for the tests that follow.
        /// </summary>
        private readonly Authority authority;

        /// <summary>
        /// xUnit creates a new instance of the class per test, so each test gets its own folder
        /// name; OpensslRequest creates the folder and Dispose removes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "modules-tests-" + Guid.NewGuid().ToString("N"));

        public ModulesTests(Authority authority)
        {
            this.authority = authority;
        }

        private string CA
        {
            get { return this.authority.CA.Name; }
        }

        public void Dispose()
        {
            // The folder exists only if the test generated a request through OpensslRequest.
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        /// <summary>
        /// The baseline authority key identifier carries the issuer's serial; with
        /// DisableAKIDIssuerAndSN set to 1, serial and issuer are both dropped and the key
        /// identifier keeps the same bytes.
        /// </summary>
        [Fact]
        public void AkiDisableIssuerAndSNPolicy_LeavesOnlyTheKeyIdentifierInTheAki()
        {
            this.Configure(@"PolicyModules\AkiDisableIssuerAndSNPolicy", "DisableAKIDIssuerAndSN", 1);

            AuthorityKeyIdentifier without = AuthorityKeyIdentifier.GetInstance(Value(this.Issue(NoModule), "2.5.29.35"));
            AuthorityKeyIdentifier with = AuthorityKeyIdentifier.GetInstance(Value(this.Issue(new[] { "AkiDisableIssuerAndSNPolicy" }), "2.5.29.35"));

            Assert.NotNull(without.AuthorityCertSerialNumber);
            Assert.Null(with.AuthorityCertSerialNumber);
            Assert.Null(with.AuthorityCertIssuer);
            Assert.Equal(without.GetKeyIdentifier(), with.GetKeyIdentifier());
        }

        /// <summary>
        /// Traced from the assertions: a baseline NotBefore of 10:15:37 gives a NotAfter one year
        /// later at 10:25:37, while with the module NotBefore becomes 10:15:00 and NotAfter one
        /// year later at 10:35:00.
        /// </summary>
        [Fact]
        public void CertificateValidityPolicy_CutsTheSecondsAndAddsTheClockSkewToNotAfter()
        {
            // The CA allows two years, so the template's year is not cut afterwards; the clock skew is 10 minutes.
            X509Certificate2 without = this.Issue(NoModule);
            X509Certificate2 with = this.Issue(new[] { "CertificateValidityPolicy" });

            Assert.Equal(without.NotBefore.ToUniversalTime().AddYears(1).AddMinutes(10), without.NotAfter.ToUniversalTime());
            Assert.Equal(0, with.NotBefore.Second);
            // NotAfter is measured from the truncated NotBefore, so the expected value is exact to
            // the second.
            Assert.Equal(with.NotBefore.ToUniversalTime().AddYears(1).AddMinutes(20), with.NotAfter.ToUniversalTime());
        }

        [Fact]
        public void CriticalExtensionPolicy_PutsTheRequestsCriticalExtensionsInTheCertificate()
        {
            // The template lists no subject alternative name, so the baseline drops the request's
            // critical SAN; with UseReqExt at 1 it is copied along with its critical flag.
            this.Configure(@"PolicyModules\CriticalExtensionPolicy", "UseReqExt", 1);
            string[] request = { "subjectAltName=critical,DNS:www.pki.test" };

            X509Certificate2 without = this.Issue(NoModule, request);
            X509Certificate2 with = this.Issue(new[] { "CriticalExtensionPolicy" }, request);

            Assert.Null(without.Extensions["2.5.29.17"]);
            Assert.True(with.Extensions["2.5.29.17"].Critical);
            // Format(false) gives the single-line rendering of the general name.
            Assert.Equal("DNS Name=www.pki.test", with.Extensions["2.5.29.17"].Format(false));
        }

        [Fact]
        public void EkuAllowingPolicy_KeepsOnlyTheAllowedEkus()
        {
            // Because the template accepts any EKU, the baseline keeps both in request order;
            // AllowedEKUs narrows the list to clientAuth.
            this.Configure(@"PolicyModules\EkuAllowingPolicy", "AllowedEKUs", new[] { ClientAuth });
            string[] request = { "extendedKeyUsage=serverAuth,clientAuth" };

            Assert.Equal(new[] { ServerAuth, ClientAuth }, Ekus(this.Issue(NoModule, request)));
            Assert.Equal(new[] { ClientAuth }, Ekus(this.Issue(new[] { "EkuAllowingPolicy" }, request)));
        }

        [Fact]
        public void EkuToPolicyExtensionsPolicy_MovesAnEkuToTheCertificatePolicies()
        {
            // Settings for one EKU sit under a subkey named by its OID: AddToEku 0 takes
            // serverAuth out of the EKU extension, and AddToCertPolicy 1 adds it as a certificate
            // policy.
            this.Configure(@"PolicyModules\EkuToPolicyExtensionsPolicy\EKUPolicy\" + ServerAuth, "AddToEku", 0);
            this.Configure(@"PolicyModules\EkuToPolicyExtensionsPolicy\EKUPolicy\" + ServerAuth, "AddToCertPolicy", 1);
            string[] request = { "extendedKeyUsage=serverAuth,clientAuth" };

            X509Certificate2 without = this.Issue(NoModule, request);
            X509Certificate2 with = this.Issue(new[] { "EkuToPolicyExtensionsPolicy" }, request);

            Assert.Null(without.Extensions["2.5.29.32"]);
            Assert.Equal(new[] { ClientAuth }, Ekus(with));
            // The first PolicyInformation in the certificate policies sequence carries the moved
            // OID.
            Assert.Equal(ServerAuth, PolicyInformation.GetInstance(Value(with, "2.5.29.32")[0]).PolicyIdentifier.Id);
        }

        [Fact]
        public void ExtensionsAllowingPolicy_AddsAndRemovesTheListedRequestExtensions()
        {
            // EnableRequestExtensionList lets the request's SAN through even though the template
            // omits it, and DisableExtensionList removes the EKU that the template would otherwise
            // accept.
            this.Configure(@"PolicyModules\ExtensionsAllowingPolicy", "EnableRequestExtensionList", new[] { "2.5.29.17" });
            this.Configure(@"PolicyModules\ExtensionsAllowingPolicy", "DisableExtensionList", new[] { "2.5.29.37" });
            string[] request = { "subjectAltName=DNS:www.pki.test", "extendedKeyUsage=serverAuth" };

            X509Certificate2 without = this.Issue(NoModule, request);
            X509Certificate2 with = this.Issue(new[] { "ExtensionsAllowingPolicy" }, request);

            Assert.NotNull(without.Extensions["2.5.29.37"]);
            Assert.Null(without.Extensions["2.5.29.17"]);
            Assert.Null(with.Extensions["2.5.29.37"]);
            Assert.Equal("DNS Name=www.pki.test", with.Extensions["2.5.29.17"].Format(false));
        }

        [Fact]
        public void OcspResponderPolicy_AddsOcspNoCheckToAnOcspSigningCertificate()
        {
            // AddNoCheck at 1 adds the no-check extension; its value is checked against the DER
            // encoding of NULL.
            this.Configure(@"PolicyModules\OcspResponderPolicy", "AddNoCheck", 1);
            string[] request = { "extendedKeyUsage=OCSPSigning" };

            Assert.Null(this.Issue(NoModule, request).Extensions["1.3.6.1.5.5.7.48.1.5"]);
            Assert.Equal(new byte[] { 0x05, 0x00 }, this.Issue(new[] { "OcspResponderPolicy" }, request).Extensions["1.3.6.1.5.5.7.48.1.5"].RawData);
        }

        [Fact]
        public void TimestampSigningPolicy_MakesTheTimeStampingEkuCritical()
        {
            // The baseline timeStamping EKU is not critical; CriticalEKUTSA at 1 makes it
            // critical.
            this.Configure(@"PolicyModules\TimestampSigningPolicy", "CriticalEKUTSA", 1);
            string[] request = { "extendedKeyUsage=timeStamping" };

            Assert.False(this.Issue(NoModule, request).Extensions["2.5.29.37"].Critical);
            Assert.True(this.Issue(new[] { "TimestampSigningPolicy" }, request).Extensions["2.5.29.37"].Critical);
        }

        [Fact]
        public void UrlsPolicy_AddsTheUrlsOfAMatchingRule()
        {
            // ExtRules names the rules, and each rule is read from a subkey of the same name; no
            // conditions are written for Web, so it matches.
            this.Configure(@"PolicyModules\UrlsPolicy", "ExtRules", new[] { "Web" });
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Web", "CRLPublicationUrls", new[] { "2:http://web.pki.test/%3.crl" });
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Web", "CACertPublicationUrls", new[] { "2:http://web.pki.test/%3.crt" });

            X509Certificate2 without = this.Issue(NoModule);
            X509Certificate2 with = this.Issue(new[] { "UrlsPolicy" });

            Assert.Null(without.Extensions["2.5.29.31"]);
            string sanitized = new SanitizedName(this.CA).ToString().Replace(" ", "%20");
            Assert.Equal("http://web.pki.test/" + sanitized + ".crl", CdpUrl(with.Extensions["2.5.29.31"]));
            // The authority information access extension must hold exactly one access description,
            // located at the CA certificate URL.
            Assert.Equal(
                "http://web.pki.test/" + sanitized + ".crt",
                ((IAsn1String)AuthorityInformationAccess.GetInstance(Value(with, "1.3.6.1.5.5.7.1.1")).GetAccessDescriptions().Single().AccessLocation.Name).GetString());
        }

        /// <summary>
        /// Requester name conditions of a rule: Equal takes the whole value (a CN that is only a
        /// part of the condition does not match), and a negated condition holds for a name without
        /// the field.
        /// </summary>
        [Fact]
        public void UrlsPolicy_RequesterConditions_CompareWholeValuesAndNegationsHoldWithoutTheField()
        {
            // Both rules are listed, but only Negated is expected to match.
            this.Configure(@"PolicyModules\UrlsPolicy", "ExtRules", new[] { "Equal", "Negated" });
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Equal", "CRLPublicationUrls", new[] { "2:http://equal.pki.test/%3.crl" });
            // The condition compares the requester's CN with the value "xy" as a whole value.
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Equal\Conditions\Name", "Subject", new[] { "RDN", "CN" });
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Equal\Conditions\Name", "Operation", "Equal");
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Equal\Conditions\Name", "Condition", "xy");
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Negated", "CRLPublicationUrls", new[] { "2:http://negated.pki.test/%3.crl" });
            // The O field is compared with "Org" and negated; the requester name has no O, so the
            // condition holds.
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Negated\Conditions\Name", "Subject", new[] { "RDN", "O" });
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Negated\Conditions\Name", "Operation", "NotEqual");
            this.Configure(@"PolicyModules\UrlsPolicy\ExtRules\Negated\Conditions\Name", "Condition", "Org");

            // The request's name is CN=x.
            X509Certificate2 issued = this.Issue(new[] { "UrlsPolicy" });

            // CdpUrl demands exactly one distribution point, so a URL contributed by the Equal
            // rule would make this assertion fail.
            Assert.Equal("http://negated.pki.test/" + new SanitizedName(this.CA).ToString().Replace(" ", "%20") + ".crl", CdpUrl(issued.Extensions["2.5.29.31"]));
        }

        /// <summary>
        /// With no private key period configured, the period a request narrows keeps its end.
        /// </summary>
        [Fact]
        public void UltimatePolicy_WithNoPrivateKeyPeriod_KeepsTheEndTheRequestGives()
        {
            // Midnight UTC thirty days ahead has no fractional seconds, so the GeneralizedTime
            // round-trips and the comparison below is exact.
            DateTime notAfter = DateTime.UtcNow.Date.AddDays(30);
            // The PrivateKeyUsagePeriod value holds only notAfter, as the implicit [1] field;
            // notBefore is left out.
            byte[] period = new DerSequence(new DerTaggedObject(false, 1, new DerGeneralizedTime(notAfter))).GetDerEncoded();
            this.Configure(@"PolicyModules\ExtensionsAllowingPolicy", "EnableRequestExtensionList", new[] { "2.5.29.16" });
            // An empty path writes at the CA's configuration root; a value of 0 is the "no private
            // key period" case that the test name refers to.
            this.Configure(string.Empty, "PrivateKeyValidityPeriodUnits", 0);
            try
            {
                // openssl accepts the extension as OID=DER:hex, so the encoded bytes are passed as
                // hex without dashes.
                X509Certificate2 issued = this.Issue(new[] { "ExtensionsAllowingPolicy" }, "2.5.29.16=DER:" + BitConverter.ToString(period).Replace("-", string.Empty));

                var issuedPeriod = new CryptoPro.CertEncode.X509PrivateKeyUsagePeriodExtension(issued.Extensions["2.5.29.16"], false);
                Assert.Equal(notAfter, issuedPeriod.NotAfter.Value.UtcDateTime);
            }
            finally
            {
                // Writes 1 back and applies it, so the shared CA is left with this value even when
                // an assertion fails.
                this.Configure(string.Empty, "PrivateKeyValidityPeriodUnits", 1);
                this.Apply();
            }
        }

        /// <summary>
        /// A policy module reads the certificate's name, not the request's; setting one attribute
        /// keeps the others, and the accepted name is what is read afterwards.
        /// </summary>
        [Fact]
        public void CertServerPolicy_SettingOneSubjectAttribute_KeepsTheOthersAndIsReadAfterAccepting()
        {
            // The request attributes carry one CN and the openssl subject is CN=x; the policy view
            // has to show the attribute's name.
            CertRequestTransaction tx = this.Submit(NoModule);
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(this.CA))
            {
                // Looks up the stored request by the id the submission returned.
                Request request = s.Inner.Current.Repository.Requests.Single(r => r.RequestId == tx.RequestId);
                var policy = new CertServerPolicy(request, new AuthorityProperties(s.Inner.Current, 0));
                IServerPolicy sp = policy;
                Assert.Equal("CN=Модули", sp.GetCertificateProperty("DistinguishedName"));

                // The new OU stays pending until AcceptChanges writes it into the request's
                // certificate name.
                sp.SetCertificateProperty("OU", "Отдел");
                policy.AcceptChanges();

                Assert.Equal(new object[] { "Модули", "Отдел" }, new[] { sp.GetCertificateProperty("CN"), sp.GetCertificateProperty("OU") });
                // After accepting, DistinguishedName is read from the request's certificate name,
                // which now contains the OU.
                Assert.Equal(request.CertificateName.DistinguishedName, sp.GetCertificateProperty("DistinguishedName"));
                Assert.Contains("OU=Отдел", request.CertificateName.DistinguishedName);
            }
        }

        /// <summary>
        /// The CA's own certificate: the new key of a pending renewal, loaded only for self-signing,
        /// issues the certificate that the CA requests for it (the renewal request's extensions
        /// from RenewingRequestComposer); the root CA policy composes it from CAPolicy.
        /// </summary>
        [Fact]
        public void RootIssuingPolicy_ComposesTheRootCAsOwnCertificateFromCAPolicy()
        {
            // A second root CA used only in this test and disposed at its end; the shared fixture
            // CA is not touched.
            using (TestRootAuthority ca = TestRootAuthority.Create(false))
            {
                // The CRL distribution point asserted below comes from this CAPolicy entry.
                Configure(ca.Name, "CAPolicy", "CRLDistributionPointUrls", new[] { "2:http://root.pki.test/root.crl" });
                Apply(ca.Name);
                X509ExtensionCollection extensions;
                short version;
                using (var s = CertScriptScope<RenewingRequestTransaction>.Create(ca.Name))
                {
                    AuthPerson person = s.Inner.Current.Repository.GetAuthPerson(s.Inner.Current.Authority.AuthorityId, ca.Name, TestRootAuthority.Account);
                    // Registers a pending renewal for the CA's account; its version is used both
                    // to acquire the new key and for the CA version extension.
                    SigningCert pending = s.Inner.RegisterRenewingRequest(person.AuthPersonId);
                    version = pending.CertVersionId;
                    pending.RawSst = ca.Sst(ca.NewCertificate(0));
                    pending.HashAlgorithm = s.Inner.Current.Settings.CSP.HashAlgorithm;
                    // Composes the extensions that the renewal asks for from the CA's
                    // configuration navigator and its raw name.
                    extensions = RenewingRequestComposer.GetTemplateExtensions(null, s.Inner.Current.Navigator, ca.RawName, ca.RawName, false, false);
                }

                extensions.Add(RenewingRequestComposer.CreateCAVersionExtension(version, version));
                ca.Acquire(version, CryptoPro.ComTypes.AuthorityKeyUsage.PublicKeyEncipherment);
                // Submits the request under template CA as Admin; it is signed by OwnRequest with
                // the CA's key container.
                X509Certificate2 own = AsAdministrator(() => new X509Certificate2(IssuanceTests.Submit(ca.Name, OwnRequest(ca, extensions), "CertificateTemplate:CA").EncodedCert));

                // The certificate is self-issued: issuer and subject both equal the CA's raw name.
                Assert.Equal(ca.RawName, own.IssuerName.RawData);
                Assert.Equal(ca.RawName, own.SubjectName.RawData);
                Assert.True(new X509BasicConstraintsExtension(own.Extensions["2.5.29.19"], true).CertificateAuthority);
                Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, ((X509KeyUsageExtension)own.Extensions["2.5.29.15"]).KeyUsages);
                // The subject key identifier matches the one .NET computes from the public key.
                Assert.Equal(new X509SubjectKeyIdentifierExtension(own.PublicKey, false).SubjectKeyIdentifier, ((X509SubjectKeyIdentifierExtension)own.Extensions["2.5.29.14"]).SubjectKeyIdentifier);
                // The authority key identifier holds the same bytes; BitConverter's dashes are
                // removed so both sides are upper-case hex.
                Assert.Equal(((X509SubjectKeyIdentifierExtension)own.Extensions["2.5.29.14"]).SubjectKeyIdentifier, BitConverter.ToString(AuthorityKeyIdentifier.GetInstance(Value(own, "2.5.29.35")).GetKeyIdentifier()).Replace("-", string.Empty));
                Assert.Equal("http://root.pki.test/root.crl", CdpUrl(own.Extensions["2.5.29.31"]));
                // Only the presence of the private key usage period is checked, not its value.
                Assert.NotNull(own.Extensions["2.5.29.16"]);
            }
        }

        [Fact]
        public void ExitModules_AreToldOfAnIssuedAndADeniedRequestAndOfACrl()
        {
            // With only clientAuth allowed, the clientAuth request is issued and the
            // serverAuth-only request ends as Failed.
            this.Configure(@"PolicyModules\EkuAllowingPolicy", "AllowedEKUs", new[] { ClientAuth });
            // Notified is static and fills up on every submission, so it is cleared first; the
            // assertion then expects exactly three entries in this order.
            RecordingExitModule.Notified.Clear();

            CertRequestTransaction issued = this.Submit(new[] { "EkuAllowingPolicy" }, "extendedKeyUsage=clientAuth");
            CertRequestTransaction denied = this.Submit(new[] { "EkuAllowingPolicy" }, "extendedKeyUsage=serverAuth");
            using (var s = CertScriptScope<PublishCrlsTransaction>.Create(this.CA))
            {
                // Publishing CRLs gives the third notification, which is about no request.
                s.Inner.Run(true, false, false, null, null);
            }

            Assert.Equal(ReqDispositionId.Issued, issued.RegDisposition);
            Assert.Equal(ReqDispositionId.Failed, denied.RegDisposition);
            Assert.Equal(
                new[]
                {
                    Tuple.Create(ExitModuleEvents.CertIssued, (object)issued.RequestId),
                    Tuple.Create(ExitModuleEvents.CertDenied, (object)denied.RequestId),
                    Tuple.Create(ExitModuleEvents.CRLIssued, (object)null),
                },
                RecordingExitModule.Notified);
        }

        [Fact]
        public void GetCAProperty_ListsTheDescriptionsOfThePolicyAndExitModules()
        {
            // This write alone does not take effect until the Apply that follows.
            this.Configure(string.Empty, "ActivePolicyModules", new[] { "OcspResponderPolicy" });
            this.Apply();

            using (var s = CertScriptScope<GetCAPropertyTransaction>.Create(this.CA))
            {
                // Reads four entries of the PolicyModules property; the configured module's
                // description is expected at index 2.
                string[] policies = Enumerable.Range(0, 4).Select(i => (string)s.Inner.Run(SimplePropertyId.PolicyModules, i)).ToArray();
                Assert.Equal(new OcspResponderPolicy().Description, policies[2]);
                // Exit modules come from the fixture's ActiveExitModules entry, and the recording
                // module sits at index 0.
                Assert.Equal(new RecordingExitModule().Description, s.Inner.Run(SimplePropertyId.ExitModules, 0));
            }
        }

        private static Asn1Sequence Value(X509Certificate2 certificate, string oid)
        {
            // Parses the DER value of the extension with that OID as an ASN.1 sequence; a value
            // that is not a sequence throws.
            return Asn1Sequence.GetInstance(Asn1Object.FromByteArray(certificate.Extensions[oid].RawData));
        }

        private static string CdpUrl(System.Security.Cryptography.X509Certificates.X509Extension cdp)
        {
            // Single throws unless there is exactly one distribution point holding exactly one
            // general name, so callers also use this as an assertion.
            Asn1Encodable name = GeneralNames.GetInstance(CrlDistPoint.GetInstance(Asn1Object.FromByteArray(cdp.RawData)).GetDistributionPoints().Single().DistributionPointName.Name).GetNames().Single().Name;
            // A URI general name is an IA5String, and its text is read through IAsn1String.
            return ((IAsn1String)name).GetString();
        }

        private static string[] Ekus(X509Certificate2 certificate)
        {
            // The framework exposes the EKU extension as X509EnhancedKeyUsageExtension; OIDs come
            // back in certificate order, which callers compare position by position.
            return ((X509EnhancedKeyUsageExtension)certificate.Extensions["2.5.29.37"]).EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToArray();
        }

        /// <summary>
        /// The CA's PKCS#10 request for its first key with the given extensions, signed with that key.
        /// </summary>
        private static byte[] OwnRequest(TestRootAuthority ca, X509ExtensionCollection extensions)
        {
            var generator = new X509ExtensionsGenerator();
            foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in extensions)
            {
                // Copies each .NET extension into BouncyCastle form with its OID, critical flag
                // and raw value.
                generator.AddExtension(new DerObjectIdentifier(extension.Oid.Value), extension.Critical, extension.RawData);
            }

            // Opens the CA's key container so that the request carries that public key and is
            // signed with its private key.
            using (var rsa = new RSACryptoServiceProvider(ca.Container))
            {
                AsymmetricCipherKeyPair key = DotNetUtilities.GetRsaKeyPair(rsa);
                // The extensions go in the PKCS#9 extensionRequest attribute, which holds
                // requested extensions in a PKCS#10 request.
                var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(generator.Generate())));
                // The subject is the CA's raw name, so the certificate issued for this request is
                // self-issued.
                return new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", key.Private), X509Name.GetInstance(Asn1Object.FromByteArray(ca.RawName)), key.Public, attributes).GetDerEncoded();
            }
        }

        /// <summary>
        /// A root CA issues its own certificate only to a caller with CA access (the Admin role).
        /// </summary>
        private static T AsAdministrator<T>(Func<T> action)
        {
            // The previous principal is kept and restored in finally, so the thread gets its
            // identity back even if the action throws.
            IPrincipal saved = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(TestRootAuthority.Account), new[] { "Admin" });
            try
            {
                return action();
            }
            finally
            {
                Thread.CurrentPrincipal = saved;
            }
        }

        private X509Certificate2 Issue(string[] modules, params string[] requestExtensions)
        {
            CertRequestTransaction tx = this.Submit(modules, requestExtensions);
            // The disposition message becomes the failure text, so a request that was not issued
            // shows the CA's reason.
            Assert.True(tx.RegDisposition == ReqDispositionId.Issued, tx.DispositionMessage);
            return new X509Certificate2(tx.EncodedCert);
        }

        /// <summary>
        /// Makes the modules the CA's active policy modules and submits a new openssl request
        /// with the extensions under the template "Any".
        /// </summary>
        private CertRequestTransaction Submit(string[] modules, params string[] requestExtensions)
        {
            // Every submission rewrites the active module list and applies it; entries a test
            // writes before calling Issue or Submit take effect through this Apply.
            this.Configure(string.Empty, "ActivePolicyModules", modules);
            this.Apply();
            // The template and certificate name come from the request attributes, not from the
            // openssl subject.
            return IssuanceTests.Submit(this.CA, this.OpensslRequest(requestExtensions), IssuanceTests.Attributes("Any", "CN=Модули"));
        }

        private void Configure(string path, string name, object value)
        {
            Configure(this.CA, path, name, value);
        }

        private static void Configure(string ca, string path, string name, object value)
        {
            // Each write opens its own scope on the named CA.
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca))
            {
                s.Inner.Run(path, name, value);
            }
        }

        private void Apply()
        {
            Apply(this.CA);
        }

        private static void Apply(string ca)
        {
            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca))
            {
                // Entries that were written are picked up only after ApplyConfiguredSettings runs.
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }
        }

        private byte[] OpensslRequest(string[] extensions)
        {
            // Each call overwrites signer.key and request.der, so every request gets a new
            // 2048-bit RSA key with no passphrase and the subject CN=x.
            Directory.CreateDirectory(this.folder);
            // Each extension becomes one quoted -addext argument written in openssl's extension
            // syntax.
            string addext = string.Concat(extensions.Select(e => " -addext \"" + e + "\""));
            var start = new ProcessStartInfo("openssl", "req -new -newkey rsa:2048 -nodes -keyout signer.key -subj /CN=x" + addext + " -outform der -out request.der")
            {
                WorkingDirectory = this.folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // openssl; the text becomes the failure message on a non-zero exit code.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }

            return File.ReadAllBytes(Path.Combine(this.folder, "request.der"));
        }

        /// <summary>
        /// A root CA with its key loaded for certificates and CRLs, the policy above, two years of
        /// validity and the tests' exit module active.
        /// </summary>
        public sealed class Authority : IDisposable
        {
            public Authority()
            {
                this.CA = TestRootAuthority.Create();
                // The CA's key is loaded with CrlSigning usage, which the CRL publication in the
                // exit test runs on.
                this.CA.Acquire(0, CryptoPro.ComTypes.AuthorityKeyUsage.CrlSigning);
                using (var s = CertScriptScope<PolicyTransaction>.Create(this.CA.Name))
                {
                    // Installs the Pki policy with the Any and CA templates.
                    s.Inner.Set(Policy);
                }

                Configure(this.CA.Name, string.Empty, "ValidityPeriod", "Years");
                Configure(this.CA.Name, string.Empty, "ValidityPeriodUnits", 2);
                // The exit module is enabled once here and stays active for every test in the
                // class.
                Configure(this.CA.Name, string.Empty, "ActiveExitModules", new[] { "RecordingExitModule" });
                Apply(this.CA.Name);
            }

            internal TestRootAuthority CA { get; private set; }

            public void Dispose()
            {
                // Disposing the fixture disposes the CA after the last test of the class.
                this.CA.Dispose();
            }
        }
    }

    /// <summary>
    /// The tests' exit module (registered as "RecordingExitModule" in App.config): takes every
    /// event and keeps each one with the request id it is told about.
    /// </summary>
    public class RecordingExitModule : IExitModule
    {
        /// <summary>
        /// Static, so every instance the CA creates adds to the same list; the exit test clears it
        /// before checking.
        /// </summary>
        public static readonly List<Tuple<ExitModuleEvents, object>> Notified = new List<Tuple<ExitModuleEvents, object>>();

        public string Description
        {
            get { return "Модуль выхода тестов: записывает события"; }
        }

        public ExitModuleEvents Initialize(IConfigEntryNavigator navigator)
        {
            // The flags of every event the module takes, combined with a bitwise or.
            return ExitModuleEvents.CertIssued | ExitModuleEvents.RequestApproved | ExitModuleEvents.CertDenied
                | ExitModuleEvents.CertRevoked | ExitModuleEvents.CertRetrievePending | ExitModuleEvents.CRLIssued;
        }

        /// <summary>
        /// Notifications about no request in particular (revocation, CRL) have no request id.
        /// </summary>
        public void Notify(IServerExit server, ExitModuleEvents exitEvent)
        {
            object requestId;
            try
            {
                // Only ArgumentOutOfRangeException is treated as "no request"; any other exception
                // escapes Notify.
                requestId = server.GetRequestProperty("RequestID");
            }
            catch (ArgumentOutOfRangeException)
            {
                requestId = null;
            }

            // Entries are appended in notification order, which the exit test compares position by
            // position.
            Notified.Add(Tuple.Create(exitEvent, requestId));
        }
    }
}
