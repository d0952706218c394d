/*
 * Exercises certificate issuance from request to response. Each test creates a fresh root CA with
 * NewAuthority and installs the Policy XML through SetPolicy. Some tests then write CA settings
 * with Configure and call Apply before submitting. A PKCS#10 request is built by running openssl
 * in a per-instance temporary folder and sent with Submit. The returned CertRequestTransaction is
 * inspected directly, parsed with both .NET and BouncyCastle, and cross-checked against the
 * request database through Disposition. Every transaction runs inside its own CertScriptScope for
 * the CA name, and Dispose tears down each CA and the openssl folder.
 */
namespace Security.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.CertEncode;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.X509;
    using Xunit;

    /// <summary>
    /// Submitting requests: PKCS#10 requests made with openssl go through
    /// CertRequestTransaction (the policy chain, issuing, the CMC response) on a root CA whose
    /// key is loaded, under the PKI policy below; and the PKI policy itself (PolicyTransaction).
    /// </summary>
    public class IssuanceTests : IDisposable
    {
        /// <summary>
        /// "User": subject C=RU, O=Test and the CN of the requester profile, e-mail SAN from the
        /// profile, two years, fixed key usage and EKU. "Server": the request must bring the
        /// serverAuth EKU. "SubCA": a subordinate CA certificate with the requested subject.
        /// </summary>
        internal const string Policy =
            "<Pki>" +
            "<Rdns><Rdn Name=\"CN\" Oid=\"2.5.4.3\"/><Rdn Name=\"E\" Oid=\"1.2.840.113549.1.9.1\"/></Rdns>" +
            "<Strings><String Name=\"Organization\">Test</String></Strings>" +
            "<Templates>" +
            "<Template Name=\"User\" Id=\"1.2.643.2.2.46.1.1\" SchemaVersion=\"2\" MinorRevision=\"3\">" +
            "<SubjectName><Rdn Oid=\"C\" Value=\"RU\"/><Rdn Oid=\"O\" Value=\"Test\"/><Rdn Oid=\"CN\"/></SubjectName>" +
            "<SubjectAltName Email=\"true\"/>" +
            "<ValidityPeriod Value=\"2\" Units=\"Years\"/>" +
            "<Extension Oid=\"2.5.29.15\" AddAlways=\"true\"><Default Critical=\"true\" KeyUsage=\"DigitalSignature, KeyEncipherment\"/></Extension>" +
            "<Extension Oid=\"2.5.29.37\" AddAlways=\"true\"><Default Eku=\"1.3.6.1.5.5.7.3.2\"/></Extension>" +
            "<Extension Oid=\"2.5.29.17\" AddAlways=\"true\"/>" +
            "<Extension Oid=\"1.3.6.1.4.1.311.21.7\" AddAlways=\"true\"/>" +
            "</Template>" +
            "<Template Name=\"Server\" Id=\"1.2.643.2.2.46.1.2\">" +
            "<SubjectName><Rdn Oid=\"CN\"/></SubjectName>" +
            "<ValidityPeriod Value=\"1\" Units=\"Year\"/>" +
            "<Extension Oid=\"2.5.29.15\" AddAlways=\"true\"><Default Critical=\"true\" KeyUsage=\"DigitalSignature, KeyEncipherment\"/></Extension>" +
            "<Extension Oid=\"2.5.29.37\" RequiredInRequest=\"true\"><Allowed Eku=\"1.3.6.1.5.5.7.3.1\"/></Extension>" +
            "</Template>" +
            "<Template Name=\"SubCA\" Id=\"1.2.643.2.2.46.0.1\" SubordinateCA=\"true\">" +
            "<ValidityPeriod Value=\"1\" Units=\"Year\"/>" +
            "<Extension Oid=\"2.5.29.15\" AddAlways=\"true\"><Default Critical=\"true\" KeyUsage=\"KeyCertSign, CrlSign\"/></Extension>" +
            "<Extension Oid=\"2.5.29.19\" AddAlways=\"true\"/>" +
            "</Template>" +
            "</Templates>" +
            "</Pki>";

        /// <summary>
        /// Every CA made through NewAuthority is kept here so Dispose can remove each one even when
        /// a test fails partway.
        /// </summary>
        private readonly List<TestRootAuthority> authorities = new List<TestRootAuthority>();

        /// <summary>
        /// Scratch folder for openssl's working files. xUnit builds a new class instance per test,
        /// so the GUID keeps tests from sharing request.der, signer.key or the other output files.
        /// OpensslRequest creates the folder on first use.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "issuance-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // CAs are disposed before the folder is deleted. The existence check covers tests that
            // never ran openssl.
            this.authorities.ForEach(a => a.Dispose());
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        /// <summary>
        /// Round-trips the policy: it is set, read back with Get, and both sides are parsed before
        /// comparing, so the layout of the stored XML text does not matter.
        /// </summary>
        [Fact]
        public void Policy_SetThenGet_ReturnsThePolicy()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);

            using (var s = CertScriptScope<PolicyTransaction>.Create(ca.Name))
            {
                // The policy tables are not ordered: templates, names and strings compare as sets.
                var expected = CryptoPro.Configuration.Pki.FromXml(Policy);
                var actual = CryptoPro.Configuration.Pki.FromXml(s.Inner.Get());
                // Templates are compared by their re-serialised XML after sorting. A change to any
                // attribute or child element of a template fails the test, while a different
                // template order does not.
                Assert.Equal(expected.Templates.Select(t => t.ToXml()).OrderBy(x => x), actual.Templates.Select(t => t.ToXml()).OrderBy(x => x));
                // Rdns and strings are reduced to Name=Oid and Name=Value pairs, because only
                // those fields are checked.
                Assert.Equal(expected.Rdns.Select(r => r.Name + "=" + r.Oid).OrderBy(x => x), actual.Rdns.Select(r => r.Name + "=" + r.Oid).OrderBy(x => x));
                Assert.Equal(expected.Strings.Select(r => r.Name + "=" + r.Value).OrderBy(x => x), actual.Strings.Select(r => r.Name + "=" + r.Value).OrderBy(x => x));
            }
        }

        [Fact]
        public void Policy_WithABadTemplateId_IsRefused()
        {
            TestRootAuthority ca = this.NewAuthority();

            using (var s = CertScriptScope<PolicyTransaction>.Create(ca.Name))
            {
                // An Id of "x", which is not a dotted OID, must make Set throw
                // InvalidOperationException. No policy is set beforehand.
                Assert.Throws<InvalidOperationException>(() => s.Inner.Set("<Pki><Templates><Template Name=\"BadId\" Id=\"x\"/></Templates></Pki>"));
            }
        }

        /// <summary>
        /// The request names itself CN=Ignored and asks for keyCertSign and serverAuth. Every
        /// assertion checks that the certificate follows the User template, the requester profile
        /// and the CA settings written below instead.
        /// </summary>
        [Fact]
        public void Request_TheTemplateAllows_IsIssuedAsTheTemplateAndSettingsSay()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);
            // Publication URLs are written as flag:URL strings. The CDP and AIA assertions further
            // down expect only the http CDP entry (flag 2) and both AIA entries (flags 2 and 32)
            // in the certificate, and never the file URL with flag 1.
            Configure(ca.Name, string.Empty, "CRLPublicationURLs", new[] { "1:file:///tmp/%3%8%9.crl", "2:http://pki.test/cdp/%3%8%9.crl" });
            Configure(ca.Name, string.Empty, "CACertPublicationURLs", new[] { "2:http://pki.test/aia/%3%4.crt", "32:http://pki.test/ocsp" });
            Configure(ca.Name, string.Empty, "ValidityPeriod", "Months");
            // ValidityPeriod and ValidityPeriodUnits together give the CA limit: Months and 6.
            Configure(ca.Name, string.Empty, "ValidityPeriodUnits", 6);
            // Apply runs ApplyConfiguredSettings once, after all four entries are written, so
            // Submit sees them together.
            Apply(ca.Name);

            byte[] request = this.OpensslRequest("/CN=Ignored", "keyUsage=critical,keyCertSign", "extendedKeyUsage=serverAuth");
            // Both the CN and the e-mail address come from the profile. The Cyrillic CN checks
            // that non-ASCII text reaches the subject intact.
            CertRequestTransaction tx = Submit(ca.Name, request, Attributes("User", "CN=Иван Петров, E=ivan@pki.test"));

            Assert.Equal(ReqDispositionId.Issued, tx.RegDisposition);
            var certificate = new X509Certificate2(tx.EncodedCert);
            // BouncyCastle parses the same bytes for checks that .NET does not offer directly: the
            // signature against the CA key, the subject string in DER order, and raw extension
            // values.
            Org.BouncyCastle.X509.X509Certificate issued = new X509CertificateParser().ReadCertificate(tx.EncodedCert);
            // Verify throws if the CA's public key does not validate the issued certificate's
            // signature.
            issued.Verify(new X509CertificateParser().ReadCertificate(ca.Certificate.RawData).GetPublicKey());
            Assert.Equal(ca.Certificate.SubjectName.RawData, certificate.IssuerName.RawData);

            // Subject and SAN from the template and the profile; the request's own name is ignored.
            Assert.Equal("C=RU,O=Test,CN=Иван Петров", issued.SubjectDN.ToString());
            // GetSubjectAlternativeNames yields [tag, value] pairs. Tag 1 is rfc822Name in
            // GeneralName, so exactly one e-mail entry and nothing else is expected.
            Assert.Equal("1:ivan@pki.test", string.Join(";", issued.GetSubjectAlternativeNames().Cast<System.Collections.IList>().Select(n => n[0] + ":" + n[1])));

            // Validity: the template's two years, cut to the six months of the CA settings.
            Assert.Equal(certificate.NotBefore.AddMonths(6), certificate.NotAfter);
            // NotBefore must fall between nine and eleven minutes ago. That is about ten minutes
            // back-dated, with a minute's slack either way for the time the test takes.
            Assert.InRange(certificate.NotBefore, DateTime.Now.AddMinutes(-11), DateTime.Now.AddMinutes(-9));

            // Serial (CA 2.0 form): the request id, top bit cleared.
            byte[] id = tx.RequestId.ToByteArray();
            // Clearing bit 7 of the first byte keeps the serial a positive DER INTEGER. For
            // example, a first byte of 0x9C becomes 0x1C. Leading zero bytes are then skipped to
            // match the minimal encoding, and the result is compared as dash-free uppercase hex.
            id[0] &= 0x7F;
            Assert.Equal(BitConverter.ToString(id.SkipWhile(b => b == 0).ToArray()).Replace("-", string.Empty), certificate.SerialNumber);

            // Key usage and EKU from the template, not from the request; the template's id.
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, ((X509KeyUsageExtension)certificate.Extensions["2.5.29.15"]).KeyUsages);
            // Single() also proves that no other EKU, such as the requested serverAuth, was
            // carried over.
            Assert.Equal("1.3.6.1.5.5.7.3.2", ((X509EnhancedKeyUsageExtension)certificate.Extensions["2.5.29.37"]).EnhancedKeyUsages.Cast<Oid>().Single().Value);
            // The first element of this extension's sequence must be the User template Id from
            // Policy.
            Assert.Equal("1.2.643.2.2.46.1.1", DerObjectIdentifier.GetInstance(Extension(issued, "1.3.6.1.4.1.311.21.7")[0]).Id);

            // SKI of the subject key; AKI with the CA's key identifier, name and serial.
            var ski = (X509SubjectKeyIdentifierExtension)certificate.Extensions["2.5.29.14"];
            // The expected SKI is recomputed from the issued public key with .NET's default
            // method, so the CA must derive it the same way.
            Assert.Equal(new X509SubjectKeyIdentifierExtension(certificate.PublicKey, false).SubjectKeyIdentifier, ski.SubjectKeyIdentifier);
            var aki = AuthorityKeyIdentifier.GetInstance(Extension(issued, "2.5.29.35"));
            // The AKI key identifier must equal the CA certificate's own SKI. BitConverter's
            // dashes are removed to match the hex form .NET uses.
            Assert.Equal(((X509SubjectKeyIdentifierExtension)ca.Certificate.Extensions["2.5.29.14"]).SubjectKeyIdentifier, BitConverter.ToString(aki.GetKeyIdentifier()).Replace("-", string.Empty));
            // The authority serial inside the AKI must match the CA certificate's serial.
            Assert.Equal(new X509CertificateParser().ReadCertificate(ca.Certificate.RawData).SerialNumber, aki.AuthorityCertSerialNumber);

            // CDP and AIA from the publication URLs flagged for certificates.
            string sanitized = new CryptoPro.Configuration.SanitizedName(ca.Name).ToString().Replace(" ", "%20");
            Assert.Equal(
                "http://pki.test/cdp/" + sanitized + ".crl",
                Der(GeneralNames.GetInstance(CrlDistPoint.GetInstance(Extension(issued, "2.5.29.31")).GetDistributionPoints().Single().DistributionPointName.Name).GetNames().Single().Name));
            Assert.Equal(
                new[] { "1.3.6.1.5.5.7.48.2 http://pki.test/aia/" + sanitized + ".crt", "1.3.6.1.5.5.7.48.1 http://pki.test/ocsp" },
                AuthorityInformationAccess.GetInstance(Extension(issued, "1.3.6.1.5.5.7.1.1")).GetAccessDescriptions().Select(d => d.AccessMethod.Id + " " + Der(d.AccessLocation.Name)));

            // The simple CMC response: the CA certificate, then the issued one.
            var response = new SignedCms();
            // Without fullCmc, FullResponse still decodes as SignedCms. Only the order of the
            // certificates it carries is checked.
            response.Decode(tx.FullResponse);
            Assert.Equal(new[] { ca.Certificate.Thumbprint, certificate.Thumbprint }, response.Certificates.Cast<X509Certificate2>().Select(c => c.Thumbprint));
        }

        [Fact]
        public void Request_UnderTheMicrosoftSerialSetting_GetsItsSerialForm()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);
            // With this flag set, the serial is expected to take the ten-byte form checked below
            // instead of the request-id form.
            Configure(ca.Name, string.Empty, "UseDefaultMSFTSerialAlgorithm", 1);
            Apply(ca.Name);

            CertRequestTransaction tx = Submit(ca.Name, this.OpensslRequest("/CN=x"), Attributes("User", "CN=Serial"));

            // Ten bytes: four random ones, the CA certificate index (0) and the request number.
            string serial = new X509Certificate2(tx.EncodedCert).SerialNumber;
            // 20 hex characters means ten bytes.
            Assert.Equal(20, serial.Length);
            // After the first eight hex characters (four random bytes) come 0000 for a two-byte
            // index 0, then CompatRequestId as eight hex digits. For example, request 5 gives
            // 000000000005.
            Assert.Equal("0000" + tx.CompatRequestId.ToString("X8"), serial.Substring(8));
        }

        [Fact]
        public void Request_WithFullCmcResponse_GetsASignedPkiResponseWithTheCertificate()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);

            // fullCmc=true is passed through Submit to IssuingCertScript.
            CertRequestTransaction tx = Submit(ca.Name, this.OpensslRequest("/CN=x"), Attributes("User", "CN=Full"), true);

            Assert.Equal(ReqDispositionId.Issued, tx.RegDisposition);
            var response = new SignedCms();
            response.Decode(tx.FullResponse);
            // With verifySignatureOnly set to true, the signature is checked against the CA
            // certificate without building or validating a chain.
            response.CheckSignature(new X509Certificate2Collection(ca.Certificate), true);
            Assert.Equal(ca.Certificate.Thumbprint, response.SignerInfos[0].Certificate.Thumbprint);
            Assert.Equal("1.3.6.1.5.5.7.12.3", response.ContentInfo.ContentType.Value);
            Assert.Contains(response.Certificates.Cast<X509Certificate2>(), c => c.RawData.SequenceEqual(tx.EncodedCert));

            // PKIResponse: the status control says success, the attributes control the certificate hash.
            var controls = Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(Asn1Object.FromByteArray(response.ContentInfo.Content))[0]);
            var status = Asn1Sequence.GetInstance(controls[0]);
            Assert.Equal("1.3.6.1.5.5.7.7.1", DerObjectIdentifier.GetInstance(status[1]).Id);
            // attrValues is a SET holding one CMCStatusInfo. Its first field, the status, must be
            // 0, meaning success.
            Assert.Equal(0, DerInteger.GetInstance(Asn1Sequence.GetInstance(Asn1Set.GetInstance(status[2])[0])[0]).Value.IntValue);
            byte[] attributesControl = Asn1Sequence.GetInstance(controls[1]).GetDerEncoded();
            byte[] hash = new X509Certificate2(tx.EncodedCert).GetCertHash();
            // The certificate hash is searched for as a byte run anywhere in the second control's
            // DER instead of being parsed, so only its presence is proven. The index range stops
            // at Length - hash.Length so each window is full.
            Assert.Contains(Enumerable.Range(0, attributesControl.Length - hash.Length + 1), i => attributesControl.Skip(i).Take(hash.Length).SequenceEqual(hash));
        }

        [Fact]
        public void Request_TheTemplateRefuses_IsDenied()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);

            // "Server" takes only the serverAuth EKU from the request.
            CertRequestTransaction allowed = Submit(ca.Name, this.OpensslRequest("/CN=a", "extendedKeyUsage=serverAuth"), Attributes("Server", "CN=www.pki.test"));
            CertRequestTransaction refused = Submit(ca.Name, this.OpensslRequest("/CN=b", "extendedKeyUsage=clientAuth"), Attributes("Server", "CN=www.pki.test"));
            // A template name that Policy does not define must also end in denial.
            CertRequestTransaction unknown = Submit(ca.Name, this.OpensslRequest("/CN=c"), Attributes("NoSuchTemplate", "CN=c"));

            // The disposition message is the failure text, so a wrong result shows why the CA
            // refused.
            Assert.True(allowed.RegDisposition == ReqDispositionId.Issued, allowed.DispositionMessage);
            Assert.Equal("1.3.6.1.5.5.7.3.1", ((X509EnhancedKeyUsageExtension)new X509Certificate2(allowed.EncodedCert).Extensions["2.5.29.37"]).EnhancedKeyUsages[0].Value);
            // The refusal is read from the database row as well as from the transaction.
            Assert.Equal(DBDispositionId.Denied, Disposition(ca.Name, refused.RequestId));
            // The message must name the EKU extension OID that failed the template check.
            Assert.Contains("2.5.29.37", refused.DispositionMessage);
            Assert.Null(refused.EncodedCert);
            Assert.Equal(DBDispositionId.Denied, Disposition(ca.Name, unknown.RequestId));
        }

        [Fact]
        public void Request_ForACAWithPendingFirst_StaysPendingAndResubmitIssuesIt()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);
            // The test relies on this policy-module value to hold a SubCA request pending; Apply
            // makes it active.
            Configure(ca.Name, @"PolicyModules\CryptoPro.Default", "CARequestDisposition", 0x101);
            Apply(ca.Name);

            // No requester profile is sent. The SubCA template has no SubjectName, and the test
            // expects the requested subject to reach the certificate.
            CertRequestTransaction submitted = Submit(ca.Name, this.OpensslRequest("/C=RU/O=Test/CN=Sub CA"), "CertificateTemplate:SubCA");

            Assert.Equal(ReqDispositionId.CertReqPending, submitted.RegDisposition);
            Assert.Null(submitted.EncodedCert);

            CertRequestTransaction resubmitted;
            using (CertScriptScope<CertRequestTransaction>.Create(ca.Name))
            {
                // Resubmission uses a new transaction in its own scope. ResubmitRequest takes the
                // numeric CompatRequestId as a string.
                resubmitted = IssuingCertScript<CertRequestTransaction>.Create(ca.Name, false, false);
                resubmitted.ResubmitRequest(submitted.CompatRequestId.ToString());
            }

            Assert.Equal(ReqDispositionId.Issued, resubmitted.RegDisposition);
            // The same request row is issued; no new request is created.
            Assert.Equal(submitted.RequestId, resubmitted.RequestId);
            var certificate = new X509Certificate2(resubmitted.EncodedCert);
            // .NET prints RDNs in reverse DER order, so the C=RU written first by openssl appears
            // last.
            Assert.Equal("CN=Sub CA, O=Test, C=RU", certificate.Subject);
            Assert.True(((X509BasicConstraintsExtension)certificate.Extensions["2.5.29.19"]).CertificateAuthority);
        }

        [Fact]
        public void Request_Malformed_Fails()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);
            byte[] request = this.OpensslRequest("/CN=x");
            // Flipping the final byte changes the last byte of the signature BIT STRING. The DER
            // stays intact while the signature no longer verifies.
            request[request.Length - 1] ^= 0xFF;

            CertRequestTransaction tx = Submit(ca.Name, request, Attributes("User", "CN=x"));

            Assert.Equal(ReqDispositionId.Failed, tx.RegDisposition);
            // A failed parse is still recorded, with ParseFailedFatal.
            Assert.Equal(DBDispositionId.ParseFailedFatal, Disposition(ca.Name, tx.RequestId));
            Assert.StartsWith("request failed", tx.DispositionMessage);
            Assert.Null(tx.EncodedCert);
        }

        [Fact]
        public void Request_InCmsSignedByACertificateOfAnotherIssuer_Fails()
        {
            TestRootAuthority ca = this.NewAuthority();
            SetPolicy(ca.Name);
            byte[] request = this.OpensslRequest("/CN=x");
            // A self-signed certificate for the key in signer.key, which is the key of the request
            // just made. The CA did not issue it.
            this.Openssl("req -x509 -new -key signer.key -subj /CN=Stranger -days 1 -out stranger.pem");
            // -nodetach embeds request.der as the CMS content, and -binary keeps its bytes
            // unchanged.
            this.Openssl("cms -sign -binary -nodetach -in request.der -signer stranger.pem -inkey signer.key -outform der -out signed.der");

            CertRequestTransaction tx = Submit(ca.Name, File.ReadAllBytes(Path.Combine(this.folder, "signed.der")), Attributes("User", "CN=x"));

            Assert.Equal(DBDispositionId.ParseFailedFatal, Disposition(ca.Name, tx.RequestId));
            Assert.Contains("не найден в базе данных", tx.DispositionMessage);
        }

        private static Asn1Sequence Extension(Org.BouncyCastle.X509.X509Certificate certificate, string oid)
        {
            // GetExtensionValue returns the OCTET STRING wrapper and FromExtensionValue unwraps
            // it. The cast means only sequence-valued extensions can be read this way.
            return Asn1Sequence.GetInstance(Org.BouncyCastle.X509.Extension.X509ExtensionUtilities.FromExtensionValue(certificate.GetExtensionValue(new DerObjectIdentifier(oid))));
        }

        private static string Der(Asn1Encodable text)
        {
            // The cast to IAsn1String works for string-typed GeneralNames such as URIs. Any other
            // type throws InvalidCastException.
            return ((IAsn1String)text).GetString();
        }

        /// <summary>
        /// Also used by KeysTests. Without it, templates such as User are unknown to the CA.
        /// </summary>
        internal static void SetPolicy(string ca)
        {
            using (var s = CertScriptScope<PolicyTransaction>.Create(ca))
            {
                s.Inner.Set(Policy);
            }
        }

        /// <summary>
        /// The request attributes: the template and the requester profile (the attributes of a
        /// name, DER-encoded as ProfileEncoding.Binary wants, in Base64).
        /// </summary>
        internal static string Attributes(string template, string profile)
        {
            var attributes = new ProfileAttributes(new DistinguishedNameDecoder(new X500DistinguishedName(profile)));
            // Attributes are newline-separated name:value pairs. The profile is binary DER, so it
            // travels in Base64.
            return "CertificateTemplate:" + template + "\nCpRaRequesterProfile:" + Convert.ToBase64String(ProfileEncoding.Binary.Encode(attributes));
        }

        internal static CertRequestTransaction Submit(string ca, byte[] request, string attributes, bool fullCmc = false)
        {
            using (CertScriptScope<CertRequestTransaction>.Create(ca))
            {
                // The middle argument is false in every call here. The returned transaction is
                // read after its scope closes, and callers only use its result properties.
                var tx = IssuingCertScript<CertRequestTransaction>.Create(ca, false, fullCmc);
                // Flags are 0; the request format is left to the CA to detect.
                tx.SubmitRequest(request, 0, attributes);
                return tx;
            }
        }

        private static DBDispositionId Disposition(string ca, Guid requestId)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                // Single throws when the GUID has no row, so a submission that never reached the
                // database fails the test here.
                return s.Inner.Current.Repository.Requests.Single(r => r.RequestId == requestId).DBDisposition;
            }
        }

        private static void Configure(string ca, string path, string name, object value)
        {
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca))
            {
                // path and name are passed unchanged. An empty path is used for CA-level entries,
                // and value may be a string, an int or a string array.
                s.Inner.Run(path, name, value);
            }
        }

        private static void Apply(string ca)
        {
            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca))
            {
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }
        }

        private TestRootAuthority NewAuthority()
        {
            // Tracked at once, so Dispose removes the CA even if the test fails.
            TestRootAuthority ca = TestRootAuthority.Create();
            this.authorities.Add(ca);
            return ca;
        }

        /// <summary>
        /// A PKCS#10 request made by openssl for a new RSA key (request.der, key in signer.key).
        /// </summary>
        private byte[] OpensslRequest(string subject, params string[] extensions)
        {
            Directory.CreateDirectory(this.folder);
            // Each extension becomes a quoted -addext option. An empty list adds none.
            string addext = string.Concat(extensions.Select(e => " -addext \"" + e + "\""));
            // Each call overwrites request.der and signer.key. The CMS test relies on signer.key
            // still holding the key of the last request.
            this.Openssl("req -new -newkey rsa:2048 -nodes -keyout signer.key -subj \"" + subject + "\"" + addext + " -outform der -out request.der");
            return File.ReadAllBytes(Path.Combine(this.folder, "request.der"));
        }

        private void Openssl(string arguments)
        {
            // openssl is looked up on PATH and runs in the scratch folder, so the relative file
            // names above resolve there.
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = this.folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // stderr is read to the end before WaitForExit, so a full pipe cannot block the
                // child process.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test with the command line and openssl's error text.
                Assert.True(process.ExitCode == 0, "openssl " + arguments + ": " + error);
            }
        }
    }
}
