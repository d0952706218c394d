/*
 * Drives the administration transactions against a fresh test root CA per test and checks their
 * results through the CA's repository rows. NewAuthority creates each CA and applies the
 * IssuanceTests policy. SubmitUser, SubmitPending and OpensslRequest then produce issued, denied
 * or pending requests from openssl-made PKCS#10 requests. Each administrative call runs inside its
 * own CertScriptScope through a small static helper, and Row, Requests and Crls read the stored
 * state back. Dispose undoes what the tests change: the thread principal, the CAs and the
 * temporary folder.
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
    using System.Security.Principal;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.ComTypes;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Xunit;
    using X509Name = Org.BouncyCastle.Asn1.X509.X509Name;

    /// <summary>
    /// Request administration and database maintenance on requests submitted first
    /// through CertRequestTransaction to a root CA whose key is loaded, under the PKI policy of
    /// IssuanceTests: status, deny, attributes, extensions, certificate import, row deletion.
    /// </summary>
    public class AdminTests : IDisposable
    {
        /// <summary>
        /// Every CA made by NewAuthority is kept here so Dispose can release it even when a test
        /// fails part way.
        /// </summary>
        private readonly List<TestRootAuthority> authorities = new List<TestRootAuthority>();

        /// <summary>
        /// A folder unique to this instance; xUnit makes a new instance for each test, so the
        /// openssl files of one test never collide with another's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "admin-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Captured at construction so tests that act as an officer through Thread.CurrentPrincipal
        /// can have it put back afterwards.
        /// </summary>
        private readonly IPrincipal principal = Thread.CurrentPrincipal;

        public void Dispose()
        {
            // Restored first, so a later test does not run with the officer identity set here.
            Thread.CurrentPrincipal = this.principal;
            this.authorities.ForEach(a => a.Dispose());
            if (Directory.Exists(this.folder))
            {
                // Recursive, because OpensslRequest leaves its key and request files in the
                // folder.
                Directory.Delete(this.folder, true);
            }
        }

        [Fact]
        public void GetRequestStatus_AnswersIssuedPendingAndDeniedAndRefusesAnUnknownId()
        {
            TestRootAuthority ca = this.NewAuthority();
            CertRequestTransaction issued = this.SubmitUser(ca.Name, "CN=Issued");
            // An unknown template makes the policy deny this request, giving the Failed case
            // below.
            CertRequestTransaction denied = IssuanceTests.Submit(ca.Name, this.OpensslRequest("/CN=x"), IssuanceTests.Attributes("NoSuchTemplate", "CN=x"));
            CertRequestTransaction pending = this.SubmitPending(ca.Name);

            // The issued request is looked up by its number and the pending one by its Guid, so
            // both id forms are covered.
            GetRequestStatusTransaction status = Status(ca.Name, issued.CompatRequestId.ToString());
            Assert.Equal(ReqDispositionId.Issued, status.RegDisposition);
            Assert.Equal(issued.EncodedCert, status.EncodedCert);
            // The cMCStatus values follow CMC: 0 success here, 3 pending and 2 failed below, each
            // read only after the CA's signature checks.
            Assert.Equal(0, CmcStatus(status.FullResponse, ca.Certificate));

            status = Status(ca.Name, pending.RequestId.ToString());
            Assert.Equal(ReqDispositionId.CertReqPending, status.RegDisposition);
            Assert.Null(status.EncodedCert);
            Assert.Equal(3, CmcStatus(status.FullResponse, ca.Certificate));

            status = Status(ca.Name, denied.CompatRequestId.ToString());
            Assert.Equal(ReqDispositionId.Failed, status.RegDisposition);
            Assert.Equal("request denied", status.DispositionMessage);
            Assert.Equal(2, CmcStatus(status.FullResponse, ca.Certificate));

            // A number 1000 past the pending request's is taken to name no request, so the lookup
            // must refuse it.
            Assert.Throws<ArgumentException>(() => Status(ca.Name, (pending.CompatRequestId + 1000).ToString()));
        }

        [Fact]
        public void DenyRequest_DeniesAPendingRequestAndRefusesAnIssuedOne()
        {
            TestRootAuthority ca = this.NewAuthority();
            CertRequestTransaction issued = this.SubmitUser(ca.Name, "CN=Issued");
            CertRequestTransaction pending = this.SubmitPending(ca.Name);
            // The deny message records the caller, so the identity set here reappears as "Denied
            // by PKI\officer".
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(@"PKI\officer"), new string[0]);

            Deny(ca.Name, pending.CompatRequestId.ToString());

            Request denied = Row(ca.Name, pending.RequestId);
            Assert.Equal(DBDispositionId.Denied, denied.DBDisposition);
            Assert.Equal(@"Denied by PKI\officer", denied.DispositionMessage);

            var e = Assert.Throws<InvalidOperationException>(() => Deny(ca.Name, issued.CompatRequestId.ToString()));
            Assert.Equal("Inquired request not in pending state.", e.Message);
            // The refused deny must leave the issued row unchanged.
            Assert.Equal(DBDispositionId.Issued, Row(ca.Name, issued.RequestId).DBDisposition);
        }

        [Fact]
        public void SetAttributes_StoresTheNameValueLinesAndEnumAttributesPagesThroughThem()
        {
            TestRootAuthority ca = this.NewAuthority();
            string id = this.SubmitPending(ca.Name).CompatRequestId.ToString();

            // Lines without a name are skipped; only the first colon splits; a name set again is
            // overwritten.
            SetAttributes(ca.Name, id, "a:1\nb: 2:x \nno colon\n:no name\nc:3");
            SetAttributes(ca.Name, id, "a:one");

            // Pages of two, each after the last name of the one before, in name order; an empty
            // last name starts at the first page too.
            Dictionary<string, string> first = EnumAttributes(ca.Name, id, string.Empty, 2);
            // The key of the last entry of a page is the starting point of the next one.
            Dictionary<string, string> second = EnumAttributes(ca.Name, id, first.Keys.Last(), 2);
            Assert.Equal(2, first.Count);
            // Four attributes in all (the three set plus CertificateTemplate from SubmitPending),
            // so two full pages and then an empty one.
            Assert.Empty(EnumAttributes(ca.Name, id, second.Keys.Last(), 2));
            Assert.Equal(
                new[] { "CertificateTemplate=SubCA", "a=one", "b=2:x", "c=3" },
                first.Concat(second).Select(a => a.Key + "=" + a.Value).OrderBy(a => a, StringComparer.Ordinal));

            // A name repeated within one call is refused.
            Assert.Throws<ArgumentException>(() => SetAttributes(ca.Name, id, "d:1\nd:2"));
            // Still four, so nothing of the refused call was stored; a null last name with a count
            // of 0 returns them all.
            Assert.Equal(4, EnumAttributes(ca.Name, id, null, 0).Count);
        }

        [Fact]
        public void SetExtension_FlagsAreStoredAndUsedWhenTheRequestIsResubmitted()
        {
            TestRootAuthority ca = this.NewAuthority();
            CertRequestTransaction pending = this.SubmitPending(ca.Name);
            byte[] value = new DerUtf8String("set by the officer").GetDerEncoded();

            using (var s = CertScriptScope<SetExtensionTransaction>.Create(ca.Name))
            {
                // Set by the request number, with the first flag on; it must come out critical in
                // the certificate.
                s.Inner.Run(pending.CompatRequestId.ToString(), true, false, "1.2.643.2.2.99.1", value);
                // Set by the request Guid, with the second flag on; the asserts below show this
                // keeps the extension out of the certificate.
                s.Inner.Run(pending.RequestId.ToString(), false, true, "1.2.643.2.2.99.2", value);
                Assert.Throws<ArgumentException>(() => s.Inner.Run("no-such-id", false, false, "1.2.643.2.2.99.3", value));
            }

            CertRequestTransaction resubmitted;
            using (CertScriptScope<CertRequestTransaction>.Create(ca.Name))
            {
                resubmitted = IssuingCertScript<CertRequestTransaction>.Create(ca.Name, false, false);
                // Resubmission issues the pending request, so the extensions set above are applied
                // now.
                resubmitted.ResubmitRequest(pending.CompatRequestId.ToString());
            }

            Assert.Equal(ReqDispositionId.Issued, resubmitted.RegDisposition);
            var certificate = new X509Certificate2(resubmitted.EncodedCert);
            X509Extension critical = certificate.Extensions["1.2.643.2.2.99.1"];
            Assert.True(critical.Critical);
            Assert.Equal(value, critical.RawData);
            Assert.Null(certificate.Extensions["1.2.643.2.2.99.2"]);
        }

        [Fact]
        public void ImportCertificate_TakesOneOfThisCAAndAForeignOneOnlyWhenKraFlagsAllows()
        {
            TestRootAuthority ca = this.NewAuthority();
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(@"PKI\officer"), new string[0]);
            // Signed with the CA's own key, so it counts as a certificate of this CA.
            X509Certificate2 own = Certificate("CN=Own", ca.Certificate, CAKey(ca));
            X509Certificate2 foreign = Certificate("CN=Foreign", null, NewKey());
            // Reuses the foreign certificate's serial: SerialNumber is a hex string, hence radix
            // 16.
            X509Certificate2 sameSerial = Certificate("CN=Other foreign", null, NewKey(), new Org.BouncyCastle.Math.BigInteger(foreign.SerialNumber, 16));

            ImportCertificateTransaction imported = Import(ca.Name, false, own.RawData);

            Request row = Row(ca.Name, imported.RequestId);
            Assert.Equal(DBDispositionId.Issued, row.DBDisposition);
            Assert.Equal(own.RawData, row.RawCertificate);
            // An own import is tied to the CA certificate it was signed under, here version 0.
            Assert.Equal(0, row.SigningCert.CertVersionId);
            Assert.Equal(@"PKI\officer", row.RequesterName);
            Assert.Equal(@"PKI\officer", row.CallerName);
            // Importing the same own certificate again is refused.
            Assert.Contains("already exist", Assert.Throws<ArgumentException>(() => Import(ca.Name, false, own.RawData)).Message);

            // KraFlags 0 (the default) turns a foreign import into one of this CA's, which fails;
            // its foreign-import flag (1) allows them, whatever other flags are set.
            Assert.Contains("foreign", Assert.Throws<ArgumentException>(() => Import(ca.Name, true, foreign.RawData)).Message);
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca.Name))
            {
                // 5 has the foreign-import bit (1) set along with another bit, which the test
                // comment above says does not matter.
                s.Inner.Run(string.Empty, "KraFlags", 5);
            }

            // The new KraFlags value only takes effect once the configured settings are applied.
            Apply(ca.Name);

            imported = Import(ca.Name, true, foreign.RawData);

            row = Row(ca.Name, imported.RequestId);
            Assert.Equal(DBDispositionId.ExternallySupplied, row.DBDisposition);
            // A foreign certificate has no signing certificate of this CA.
            Assert.Null(row.SigningCert);
            Assert.Equal(foreign.RawData, row.RawCertificate);

            // Another issuer's certificate with the same serial number is another certificate.
            Guid foreignId = imported.RequestId;
            imported = Import(ca.Name, true, sameSerial.RawData);
            Assert.NotEqual(foreignId, imported.RequestId);
            Assert.Equal(sameSerial.RawData, Row(ca.Name, imported.RequestId).RawCertificate);
            // Importing the same foreign certificate again returns its existing row instead of
            // throwing, unlike the own import above.
            Assert.Equal(foreignId, Import(ca.Name, true, foreign.RawData).RequestId);
        }

        /// <summary>
        /// The signer check of signed requests refuses a certificate of this CA whose private key
        /// period has ended with its own exception.
        /// </summary>
        [Fact]
        public void VerifyCertificate_RefusesACertificateWhosePrivateKeyPeriodHasEnded()
        {
            TestRootAuthority ca = this.NewAuthority();
            // The private key period ended an hour ago while the certificate itself is still
            // valid, so only the key period can fail.
            X509Certificate2 signer = Certificate("CN=Signer", ca.Certificate, CAKey(ca), keyNotAfter: DateTime.UtcNow.AddHours(-1));
            // Imported as this CA's own (foreign false), so the signer is a certificate of this
            // CA, as the check requires.
            Import(ca.Name, false, signer.RawData);

            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca.Name))
            {
                Assert.Throws<CertScriptContext.CertificatePrivateKeyNotTimeValidException>(() => s.Inner.Current.VerifyCertificate(signer));
            }
        }

        [Fact]
        public void DeleteRow_OneRequest_TakesItsKeyOnlyWhenNoOtherRequestHasIt()
        {
            TestRootAuthority ca = this.NewAuthority();
            byte[] request = this.OpensslRequest("/CN=x");
            CertRequestTransaction issued = IssuanceTests.Submit(ca.Name, request, IssuanceTests.Attributes("User", "CN=Issued"));
            // Identical request bytes, so the same public key; the assert below shows the policy
            // denies this second request for it.
            CertRequestTransaction sameKey = IssuanceTests.Submit(ca.Name, request, IssuanceTests.Attributes("User", "CN=Same key"));
            // Flipping the last byte breaks the request, so the third row is stored without a
            // parsed public key.
            request[request.Length - 1] ^= 0xFF;
            CertRequestTransaction unparsed = IssuanceTests.Submit(ca.Name, request, IssuanceTests.Attributes("User", "CN=Broken"));
            Assert.Contains("неуникальный открытый ключ", sameKey.DispositionMessage);

            // Row id 0 with no date names nothing to delete and is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.None, 0, null));
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.None, sameKey.CompatRequestId, null));
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.None, unparsed.CompatRequestId, null));
            // A second delete of the same row removes nothing and returns 0 rather than throwing.
            Assert.Equal(0, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.None, unparsed.CompatRequestId, null));

            // The denied request and the unparsed one (it has no key) are gone; the issued one
            // keeps the key it shared.
            Assert.Equal(new[] { issued.RequestId }, Requests(ca.Name).Select(r => r.RequestId));
            // The key shared with the deleted request stays because the issued request still
            // refers to it.
            Assert.NotNull(Row(ca.Name, issued.RequestId).PubKey);
        }

        [Fact]
        public void DeleteRow_ByDate_TakesExpiredCertificatesOrPendingRequests()
        {
            TestRootAuthority ca = this.NewAuthority();
            CertRequestTransaction issued = this.SubmitUser(ca.Name, "CN=Issued");
            CertRequestTransaction denied = IssuanceTests.Submit(ca.Name, this.OpensslRequest("/CN=x"), IssuanceTests.Attributes("NoSuchTemplate", "CN=x"));
            this.SubmitPending(ca.Name);
            // The cutoff derives from the issued certificate, converted to UTC to match
            // DateTime.UtcNow used elsewhere.
            DateTime notAfter = new X509Certificate2(issued.EncodedCert).NotAfter.ToUniversalTime();

            // A date with no filter is refused; a date needs the Cert or Request filter.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.None, 0, DateTime.UtcNow));
            // A cutoff equal to the certificate's NotAfter keeps it, so only certificates expiring
            // strictly before the date go; one minute later it is deleted.
            Assert.Equal(0, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.Cert, 0, notAfter));
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.Cert, 0, notAfter.AddMinutes(1)));
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Requests, DeleteRowFilter.Request, 0, DateTime.UtcNow.AddMinutes(1)));

            // The pending request went; a denied one is neither pending nor failed.
            Assert.Equal(new[] { denied.RequestId }, Requests(ca.Name).Select(r => r.RequestId));
        }

        [Fact]
        public void DeleteRow_Crls_OneRowOrThoseWhoseNextUpdateIsBefore()
        {
            TestRootAuthority ca = this.NewAuthority();
            // The CA key must be acquired for CRL signing before any CRL can be published.
            ca.Acquire(0, AuthorityKeyUsage.CrlSigning);
            foreach (int days in new[] { 30, 60, 90 })
            {
                using (var s = CertScriptScope<PublishCrlsTransaction>.Create(ca.Name))
                {
                    // The three CRLs differ only in the next update, 30, 60 and 90 days ahead.
                    s.Inner.Run(true, false, false, DateTimeOffset.UtcNow.AddDays(days), null);
                }
            }

            // Newest first: crls[0] is the 90-day CRL and crls[1] the 60-day one.
            Crl[] crls = Crls(ca.Name).OrderByDescending(c => c.NextUpdate).ToArray();

            // The Cert filter has no meaning for the CRL table and is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeleteRow(ca.Name, TableId.Crl, DeleteRowFilter.Cert, crls[1].CompatRowId, null));
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Crl, DeleteRowFilter.None, crls[1].CompatRowId, null));
            // With crls[1] gone, a cutoff 61 days ahead removes every remaining CRL except the
            // 90-day one, hence Length - 2.
            Assert.Equal(crls.Length - 2, DeleteRow(ca.Name, TableId.Crl, DeleteRowFilter.None, 0, DateTime.UtcNow.AddDays(61)));

            Assert.Equal(new[] { crls[0].Number }, Crls(ca.Name).Select(c => c.Number));
        }

        [Fact]
        public void DeleteRow_ExtensionsAndAttributes_OfOneRequest()
        {
            TestRootAuthority ca = this.NewAuthority();
            CertRequestTransaction issued = this.SubmitUser(ca.Name, "CN=Issued");
            CertRequestTransaction pending = this.SubmitPending(ca.Name);
            // Counted before deletion, so the delete below must report this many rows.
            int extensions = Row(ca.Name, pending.RequestId).Extensions.Count;
            Assert.NotEqual(0, extensions);

            // A date is refused for the extension table; it is deleted by request only.
            Assert.Throws<ArgumentOutOfRangeException>(() => DeleteRow(ca.Name, TableId.Extensions, DeleteRowFilter.None, 0, DateTime.UtcNow));
            Assert.Equal(extensions, DeleteRow(ca.Name, TableId.Extensions, DeleteRowFilter.None, pending.CompatRequestId, null));
            // The pending request has one attribute, the CertificateTemplate set by SubmitPending.
            Assert.Equal(1, DeleteRow(ca.Name, TableId.Attributes, DeleteRowFilter.None, pending.CompatRequestId, null));

            Request row = Row(ca.Name, pending.RequestId);
            Assert.Empty(row.Extensions);
            Assert.Empty(row.Attributes);
            // Only the rows of the given request go; the issued request keeps its extensions.
            Assert.NotEmpty(Row(ca.Name, issued.RequestId).Extensions);
        }

        private static GetRequestStatusTransaction Status(string ca, string requestId)
        {
            using (CertScriptScope<GetRequestStatusTransaction>.Create(ca))
            {
                // Created inside the scope, run, then returned; the tests only read its results
                // after the scope has closed.
                var tx = IssuingCertScript<GetRequestStatusTransaction>.Create(ca, false, true);
                tx.Run(requestId);
                return tx;
            }
        }

        /// <summary>
        /// The cMCStatus of the response's status control, once its signature by the CA is checked.
        /// </summary>
        private static int CmcStatus(byte[] fullResponse, X509Certificate2 caCertificate)
        {
            var response = new SignedCms();
            response.Decode(fullResponse);
            // Checks only the signature (verifySignatureOnly true) against the CA certificate, not
            // its chain.
            response.CheckSignature(new X509Certificate2Collection(caCertificate), true);
            // The content is a CMC PKIResponse; its first element is the control sequence.
            var controls = Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(Asn1Object.FromByteArray(response.ContentInfo.Content))[0]);
            var status = Asn1Sequence.GetInstance(controls[0]);
            // Only the first control is read, and it must be the CMC status info control.
            Assert.Equal("1.3.6.1.5.5.7.7.1", DerObjectIdentifier.GetInstance(status[1]).Id);
            // Traced: attrValues (a SET) → first CMCStatusInfo → its first field, cMCStatus.
            return DerInteger.GetInstance(Asn1Sequence.GetInstance(Asn1Set.GetInstance(status[2])[0])[0]).Value.IntValue;
        }

        private static void Deny(string ca, string requestId)
        {
            using (var s = CertScriptScope<DenyRequestTransaction>.Create(ca))
            {
                s.Inner.Run(requestId);
            }
        }

        private static void SetAttributes(string ca, string requestId, string attributes)
        {
            using (var s = CertScriptScope<SetAttributesTransaction>.Create(ca))
            {
                s.Inner.Run(requestId, attributes);
            }
        }

        private static Dictionary<string, string> EnumAttributes(string ca, string requestId, string last, int count)
        {
            using (var s = CertScriptScope<EnumAttributesTransaction>.Create(ca))
            {
                return s.Inner.Run(requestId, last, count);
            }
        }

        private static ImportCertificateTransaction Import(string ca, bool foreign, byte[] certificate)
        {
            using (var s = CertScriptScope<ImportCertificateTransaction>.Create(ca))
            {
                s.Inner.Run(foreign, certificate);
                // Returned for the RequestId it has after the run.
                return s.Inner;
            }
        }

        private static int DeleteRow(string ca, TableId table, DeleteRowFilter filter, int rowId, DateTime? till)
        {
            using (var s = CertScriptScope<DeleteRowTransaction>.Create(ca))
            {
                // Returns the number of rows deleted; a null till deletes by rowId alone.
                return s.Inner.Run(table, filter, rowId, till);
            }
        }

        /// <summary>The request row with its public key, signing certificate, extensions and attributes.</summary>
        private static Request Row(string ca, Guid requestId)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                // Single fails the test if the Guid matches no row or more than one.
                Request row = s.Inner.Current.Repository.Requests.Single(r => r.RequestId == requestId);
                // The related rows are loaded while the scope is open, so the returned row carries
                // them for the asserts after it closes.
                row.Extensions.Load();
                row.Attributes.Load();
                row.PubKeyReference.Load();
                row.SigningCertReference.Load();
                return row;
            }
        }

        private static Request[] Requests(string ca)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                // Read first, so the query compares a plain Guid and keeps only this CA's
                // requests.
                Guid authorityId = s.Inner.Current.Authority.AuthorityId;
                return s.Inner.Current.Repository.Requests.Where(r => r.Authority.AuthorityId == authorityId).ToArray();
            }
        }

        private static Crl[] Crls(string ca)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                Guid authorityId = s.Inner.Current.Authority.AuthorityId;
                return s.Inner.Current.Repository.Crls.Where(c => c.Authority.AuthorityId == authorityId).ToArray();
            }
        }

        private static void Apply(string ca)
        {
            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca))
            {
                // Makes configuration entries set through SetConfigEntryTransaction take effect;
                // KraFlags and the disposition setting depend on it.
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }
        }

        /// <summary>The key pair of the CA certificate, read from its container.</summary>
        private static AsymmetricCipherKeyPair CAKey(TestRootAuthority ca)
        {
            // UseExistingKey opens the CA's existing key container instead of creating a new key
            // in it.
            var container = new CspParameters(ca.Container.ProviderType, ca.Container.ProviderName, ca.Container.KeyContainerName)
            {
                Flags = ca.Container.Flags | CspProviderFlags.UseExistingKey,
            };
            using (var rsa = new RSACryptoServiceProvider(container))
            {
                // Gives a BouncyCastle key pair so the CA key can sign test certificates.
                return DotNetUtilities.GetRsaKeyPair(rsa);
            }
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            // 1024-bit keys, which is enough for these test certificates.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// A certificate for a new key signed by the issuer's key, or self-signed by the given key
        /// when there is no issuer; a random serial unless one is given, and a private key period
        /// ending at keyNotAfter when that is given.
        /// </summary>
        private static X509Certificate2 Certificate(string subject, X509Certificate2 issuer, AsymmetricCipherKeyPair signer, Org.BouncyCastle.Math.BigInteger serial = null, DateTime? keyNotAfter = null)
        {
            // With no issuer, the signer's own key goes into the certificate, making it
            // self-signed.
            AsymmetricCipherKeyPair key = issuer == null ? signer : NewKey();
            var generator = new X509V3CertificateGenerator();
            // A random 64-bit value plus one, so the serial lies in 1 to 2^64 and is never zero.
            generator.SetSerialNumber(serial ?? new Org.BouncyCastle.Math.BigInteger(64, new SecureRandom()).Add(Org.BouncyCastle.Math.BigInteger.One));
            if (keyNotAfter.HasValue)
            {
                // The private key usage period extension; its notAfter is the implicitly tagged
                // [1] field, notBefore being omitted.
                generator.AddExtension("2.5.29.16", false, new DerSequence(new DerTaggedObject(false, 1, new DerGeneralizedTime(keyNotAfter.Value))));
            }

            // The issuer name is copied from the CA certificate's raw subject bytes so it matches
            // exactly.
            generator.SetIssuerDN(issuer == null ? new X509Name(subject) : X509Name.GetInstance(Asn1Object.FromByteArray(issuer.SubjectName.RawData)));
            generator.SetSubjectDN(new X509Name(subject));
            // Valid from a day ago for 30 days, so the certificate itself is in its validity
            // period.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(key.Public);
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer.Private)).GetEncoded());
        }

        private TestRootAuthority NewAuthority()
        {
            TestRootAuthority ca = TestRootAuthority.Create();
            // Registered before the policy is set, so the CA is disposed even if SetPolicy fails.
            this.authorities.Add(ca);
            IssuanceTests.SetPolicy(ca.Name);
            return ca;
        }

        private CertRequestTransaction SubmitUser(string ca, string profile)
        {
            return IssuanceTests.Submit(ca, this.OpensslRequest("/CN=x"), IssuanceTests.Attributes("User", profile));
        }

        /// <summary>
        /// A request for a subordinate CA certificate, left pending for an officer by the
        /// CARequestDisposition setting (as in IssuanceTests).
        /// </summary>
        private CertRequestTransaction SubmitPending(string ca)
        {
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca))
            {
                // Applied next so the following SubCA request is left pending.
                s.Inner.Run(@"PolicyModules\CryptoPro.Default", "CARequestDisposition", 0x101);
            }

            Apply(ca);
            // The attribute line name:value gives the request the CertificateTemplate attribute
            // later seen as CertificateTemplate=SubCA.
            CertRequestTransaction pending = IssuanceTests.Submit(ca, this.OpensslRequest("/C=RU/O=Test/CN=Sub CA"), "CertificateTemplate:SubCA");
            // Every caller relies on a pending request, so any other outcome fails here.
            Assert.Equal(ReqDispositionId.CertReqPending, pending.RegDisposition);
            return pending;
        }

        /// <summary>
        /// A PKCS#10 request made by openssl for a new RSA key.
        /// </summary>
        private byte[] OpensslRequest(string subject)
        {
            Directory.CreateDirectory(this.folder);
            // The fixed file names are overwritten on each call; -nodes writes the unused key file
            // unencrypted.
            var start = new ProcessStartInfo("openssl", "req -new -newkey rsa:2048 -nodes -keyout request.key -subj \"" + subject + "\" -outform der -out request.der")
            {
                WorkingDirectory = this.folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so openssl cannot block on a
                // full pipe; UseShellExecute false is needed to redirect it.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "openssl: " + error);
            }

            return File.ReadAllBytes(Path.Combine(this.folder, "request.der"));
        }
    }
}
