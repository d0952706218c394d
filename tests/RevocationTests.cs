/*
 * Tests revoking, holding, releasing and reading the status of certificates on a root CA that the
 * nested fixture sets up once for the whole class. Each test issues fresh certificates through
 * Issue and changes their state through Revoke, which opens one RevokeCertificateTransaction scope
 * per action. It then reads the outcome back through Validity, Row or StatusInfo, each in a scope
 * of its own. Timed cases schedule an action about two seconds ahead and sleep past it with
 * WaitUntil before checking. RecordingExitModule.Notified is static and shared, so the test that
 * asserts on it clears it first.
 */
namespace Security.Tests
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CertificateService.BusinessLogic.DbServices;
    using CryptoPro.Configuration;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Xunit;

    /// <summary>
    /// Revocation, hold and certificate status on certificates the root CA of the fixture
    /// issued: RevokeCertificateTransaction, IsValidCertificateTransaction and
    /// GetCertificateStatusTransaction, each run through CertScriptScope&lt;T&gt;.Create.
    /// </summary>
    public class RevocationTests : IClassFixture<RevocationTests.Authorities>
    {
        /// <summary>
        /// A serial the tests take as never assigned by the issuing CA, used for the not-found
        /// paths.
        /// </summary>
        private const string UnknownSerial = "0123456789ABCDEF";

        private readonly Authorities authorities;

        public RevocationTests(Authorities authorities)
        {
            this.authorities = authorities;
        }

        /// <summary>
        /// Scopes and transactions are opened by CA name, and this name routes them to the
        /// fixture's issuing CA.
        /// </summary>
        private string CA
        {
            get { return this.authorities.Issuing.Name; }
        }

        [Fact]
        public void IsValidCertificate_AnIssuedCertificate_IsValid()
        {
            string serial = this.Issue();

            // Only the disposition is compared, because Item2 holds the revocation reason, which
            // means nothing for an unrevoked certificate.
            Assert.Equal(SigningCertDispositionId.Valid, this.Validity(serial).Item1);
        }

        [Fact]
        public void RevokeCertificate_Now_RevokesWithTheReasonAndTellsTheExitModules()
        {
            string serial = this.Issue();
            // Notified keeps entries from earlier issuances and tests, and those would make the
            // Single() below fail.
            RecordingExitModule.Notified.Clear();

            // The null effective time is the "now" case, and the revocation shows at once in the
            // next check.
            this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_KeyCompromise, null));

            Assert.Equal(Tuple.Create(SigningCertDispositionId.RevokedOrExpired, RevocationReason.ACMRC_KeyCompromise), this.Validity(serial));
            // The message is read from the stored request row, and only its prefix is checked.
            Assert.StartsWith("Revoked by ", this.Row(serial, r => r.DispositionMessage));

            // The exits are told to reread the issued and denied certificates; no request goes with it.
            Assert.Equal(ExitModuleEvents.CertIssued | ExitModuleEvents.CertDenied, RecordingExitModule.Notified.Single().Item1);
        }

        [Fact]
        public void RevokeCertificate_AtAFutureTime_TakesEffectThen()
        {
            string serial = this.Issue();
            // Two seconds of lead leaves time to revoke and still see the certificate valid before
            // the revocation takes effect.
            DateTime when = DateTime.UtcNow.AddSeconds(2);

            this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_Superseded, when));
            Assert.Equal(SigningCertDispositionId.Valid, this.Validity(serial).Item1);

            // WaitUntil returns a little after the scheduled time, so the revocation is already
            // due when it is checked.
            WaitUntil(when);
            Assert.Equal(Tuple.Create(SigningCertDispositionId.RevokedOrExpired, RevocationReason.ACMRC_Superseded), this.Validity(serial));
        }

        [Fact]
        public void HoldCertificate_Now_HoldsUntilUnholdCertificate()
        {
            string serial = this.Issue();

            // With no start time, end action or end time, the certificate is held at once and
            // stays held until it is released.
            this.Revoke(tx => tx.HoldCertificate(serial, null, null, null));
            Assert.Equal(Tuple.Create(SigningCertDispositionId.RevokedOrExpired, RevocationReason.ACMRC_CertificateHold), this.Validity(serial));

            this.Revoke(tx => tx.UnholdCertificate(serial));
            Assert.Equal(SigningCertDispositionId.Valid, this.Validity(serial).Item1);
            // After release, the row keeps the unhold code as its reason instead of clearing it.
            // The stored column is an int, hence the cast.
            Assert.Equal((int)RevocationReason.ACMRC_Unhold, this.Row(serial, r => r.RevokedReason));
        }

        [Fact]
        public void HoldCertificate_WithAnUnholdActionAndTime_EndsAsTheActionSays()
        {
            string released = this.Issue();
            string revoked = this.Issue();
            DateTime end = DateTime.UtcNow.AddSeconds(2);

            // The third argument says how the hold ends at the given time: ACMRC_Unhold releases
            // the certificate, and the key-compromise reason on the next line turns the hold into
            // a revocation for that reason.
            this.Revoke(tx => tx.HoldCertificate(released, null, RevocationReason.ACMRC_Unhold, end));
            this.Revoke(tx => tx.HoldCertificate(revoked, null, RevocationReason.ACMRC_KeyCompromise, end));
            // Until the end time, the certificate reports the hold reason rather than the reason
            // it will end with.
            Assert.Equal(RevocationReason.ACMRC_CertificateHold, this.Validity(revoked).Item2);

            WaitUntil(end);
            Assert.Equal(SigningCertDispositionId.Valid, this.Validity(released).Item1);
            Assert.Equal(Tuple.Create(SigningCertDispositionId.RevokedOrExpired, RevocationReason.ACMRC_KeyCompromise), this.Validity(revoked));
        }

        [Fact]
        public void DoNecessaryActions_AppliesTheDueScheduledHoldAndUnholdInTimeOrder()
        {
            string serial = this.Issue();
            DateTime hold = DateTime.UtcNow.AddSeconds(2);

            // The hold starts in two seconds and the release follows one second later. Both are
            // past when WaitUntil returns, so one DoNecessaryActions call must apply both in
            // order.
            this.Revoke(tx => tx.HoldCertificate(serial, hold, RevocationReason.ACMRC_Unhold, hold.AddSeconds(1)));
            WaitUntil(hold.AddSeconds(1));

            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(this.CA))
            {
                Request request = s.Inner.Current.FindRequestByCertificate(serial);
                // The asserts below read the in-memory Request that DoNecessaryActions changed,
                // not a reloaded row.
                s.Inner.DoNecessaryActions(request);

                // Held first, then released: back to issued with the unhold reason.
                Assert.Equal(DBDispositionId.Issued, request.DBDisposition);
                Assert.Equal("Automatically unheld after hold", request.DispositionMessage);
                Assert.Equal((int)RevocationReason.ACMRC_Unhold, request.RevokedReason);
                // Both schedule fields end null once their actions have been applied.
                Assert.Null(request.PendingHoldDate);
                Assert.Null(request.UnholdWhen);
            }
        }

        [Fact]
        public void GetCertificateStatus_IsASignedFullCmcResponseCarryingTheStatus()
        {
            string issued = this.Issue();
            string revoked = this.Issue();
            this.Revoke(tx => tx.RevokeCertificate(revoked, RevocationReason.ACMRC_CessationOfOperation, null));

            // StatusInfo checks the CA signature for each response before it returns the status
            // info.
            Asn1Sequence success = this.StatusInfo(issued);
            Asn1Sequence failed = this.StatusInfo(revoked);

            // CMCStatusInfo: success (0) or failed (2) with internalCAError (11), the disposition message as its text.
            Assert.Equal(0, DerInteger.GetInstance(success[0]).Value.IntValue);
            // For a certificate in its issued state, the text is exactly this string.
            Assert.Equal("certificate issued", DerUtf8String.GetInstance(success[2]).GetString());
            Assert.Equal(2, DerInteger.GetInstance(failed[0]).Value.IntValue);
            Assert.StartsWith("Revoked by ", DerUtf8String.GetInstance(failed[2]).GetString());
            Assert.Equal(11, DerInteger.GetInstance(failed[3]).Value.IntValue);
        }

        [Fact]
        public void RevokeHoldUnhold_TheStateOrArgumentsDoNotAllow_AreRefused()
        {
            string serial = this.Issue();

            // The refused cases are: hold as a revocation reason, a back-dated revocation time, an
            // unhold action with no end time, hold as the end action, and releasing a certificate
            // that is not held. None of them changes the certificate, because the hold below still
            // succeeds.
            Assert.Throws<InvalidArgumentException>(() => this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_CertificateHold, null)));
            Assert.Throws<InvalidDataException>(() => this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_Unspecified, DateTime.UtcNow.AddMinutes(-1))));
            Assert.Throws<InvalidArgumentException>(() => this.Revoke(tx => tx.HoldCertificate(serial, null, RevocationReason.ACMRC_Unhold, null)));
            Assert.Throws<InvalidArgumentException>(() => this.Revoke(tx => tx.HoldCertificate(serial, null, RevocationReason.ACMRC_CertificateHold, DateTime.UtcNow.AddDays(1))));
            Assert.Throws<InvalidDataException>(() => this.Revoke(tx => tx.UnholdCertificate(serial)));

            this.Revoke(tx => tx.HoldCertificate(serial, null, null, null));
            // A held certificate cannot be held again.
            Assert.Throws<InvalidDataException>(() => this.Revoke(tx => tx.HoldCertificate(serial, null, null, null)));

            // Revoking a held certificate is allowed, but a second revocation after that is
            // refused, and its message text is compared exactly.
            this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_AffiliationChanged, null));
            var e = Assert.Throws<InvalidDataException>(() => this.Revoke(tx => tx.RevokeCertificate(serial, RevocationReason.ACMRC_KeyCompromise, null)));
            Assert.Equal("Статус сертификата не допускает выполнения операции отзыва.", e.Message);
        }

        [Fact]
        public void RevocationAndStatus_OnAnUnknownSerialOrACertificateOfAnotherCA_AreRefused()
        {
            // The fixture's issuing CA issues this certificate, so under the other CA its serial
            // is as unknown as UnknownSerial.
            string foreign = this.Issue();
            string other = this.authorities.Other.Name;

            foreach (var target in new[] { Tuple.Create(this.CA, UnknownSerial), Tuple.Create(other, foreign) })
            {
                var e = Assert.Throws<InvalidArgumentException>(() => Revoke(target.Item1, tx => tx.RevokeCertificate(target.Item2, RevocationReason.ACMRC_KeyCompromise, null)));
                // The message embeds the serial exactly as it was passed in.
                Assert.Equal("Сертификат с серийным номером " + target.Item2 + " не найден.", e.Message);
                Assert.Throws<InvalidArgumentException>(() => Revoke(target.Item1, tx => tx.HoldCertificate(target.Item2, null, null, null)));
                Assert.Throws<InvalidArgumentException>(() => Revoke(target.Item1, tx => tx.UnholdCertificate(target.Item2)));
                using (var s = CertScriptScope<IsValidCertificateTransaction>.Create(target.Item1))
                {
                    Assert.Equal(SigningCertDispositionId.NotFound, s.Inner.Run(target.Item2));
                }

                // The scope's value is not used. The transaction comes from
                // IssuingCertScript.Create with the same arguments as in StatusInfo.
                using (CertScriptScope<GetCertificateStatusTransaction>.Create(target.Item1))
                {
                    var tx = IssuingCertScript<GetCertificateStatusTransaction>.Create(target.Item1, false, true);
                    Assert.Throws<ArgumentException>(() => tx.Run(target.Item2));
                    // A refused status request leaves no response bytes behind.
                    Assert.Null(tx.FullResponse);
                }
            }

            // The refused attempts under the other CA left the certificate valid under its own CA.
            Assert.Equal(SigningCertDispositionId.Valid, this.Validity(foreign).Item1);
        }

        /// <summary>
        /// The using block disposes the scope even when the action throws, so the exception reaches
        /// Assert.Throws only after cleanup.
        /// </summary>
        private static void Revoke(string ca, Action<RevokeCertificateTransaction> action)
        {
            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(ca))
            {
                action(s.Inner);
            }
        }

        /// <summary>
        /// Sleeps until the given UTC time and then always adds 100 ms as a margin. For example, if
        /// it is called 1.7 s before that time, it sleeps 1.7 s and then 0.1 s.
        /// </summary>
        private static void WaitUntil(DateTime utc)
        {
            TimeSpan left = utc - DateTime.UtcNow;
            // The guard is needed because a time already passed gives a negative span, and
            // Thread.Sleep rejects a negative span.
            if (left > TimeSpan.Zero)
            {
                Thread.Sleep(left);
            }

            Thread.Sleep(100);
        }

        private void Revoke(Action<RevokeCertificateTransaction> action)
        {
            Revoke(this.CA, action);
        }

        /// <summary>
        /// Issues a certificate for a new key under the "User" template and returns its serial.
        /// </summary>
        private string Issue()
        {
            // Each call generates a new 1024-bit RSA key, so every issued certificate has a key of
            // its own.
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            // The request is signed with SHA-256 and the new private key, has the fixed subject
            // CN=x, and carries no attributes.
            var request = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=x"), pair.Public, null, pair.Private);

            // The certificate must be issued at once, so a pending or denied result fails the
            // calling test here.
            CertRequestTransaction tx = IssuanceTests.Submit(this.CA, request.GetDerEncoded(), IssuanceTests.Attributes("User", "CN=Revocation"));
            Assert.Equal(ReqDispositionId.Issued, tx.RegDisposition);
            // X509Certificate2 gives the serial as a hexadecimal string, and that string is the
            // form the transactions below look up.
            return new X509Certificate2(tx.EncodedCert).SerialNumber;
        }

        private Tuple<SigningCertDispositionId, RevocationReason> Validity(string serial)
        {
            using (var s = CertScriptScope<IsValidCertificateTransaction>.Create(this.CA))
            {
                SigningCertDispositionId disposition = s.Inner.Run(serial);
                // RevReason is read after Run on the same transaction, so both values describe the
                // same check.
                return Tuple.Create(disposition, s.Inner.RevReason);
            }
        }

        private T Row<T>(string serial, Func<Request, T> column)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(this.CA))
            {
                // The column is read before the scope is disposed.
                return column(s.Inner.Current.FindRequestByCertificate(serial));
            }
        }

        /// <summary>
        /// The certificate status as a full CMC response: checks the CA signature and returns the
        /// CMCStatusInfo of its PKIResponse.
        /// </summary>
        private Asn1Sequence StatusInfo(string serial)
        {
            byte[] response;
            using (CertScriptScope<GetCertificateStatusTransaction>.Create(this.CA))
            {
                // The two flags here are the same ones the not-found test uses for this
                // transaction.
                var tx = IssuingCertScript<GetCertificateStatusTransaction>.Create(this.CA, false, true);
                tx.Run(serial);
                Assert.Equal(ReqDispositionId.Success, tx.RegDisposition);
                response = tx.FullResponse;
            }

            var cms = new SignedCms();
            cms.Decode(response);
            // With verifySignatureOnly set to true, the signature is checked against the issuing
            // CA certificate alone, and no chain is built.
            cms.CheckSignature(new X509Certificate2Collection(this.authorities.Issuing.Certificate), true);
            Assert.Equal("1.3.6.1.5.5.7.12.3", cms.ContentInfo.ContentType.Value);

            // Element 0 of the PKIResponse content is the control sequence, and its element 0 is
            // the first tagged attribute, laid out as body part id, attribute type and a set of
            // values.
            var control = Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(Asn1Object.FromByteArray(cms.ContentInfo.Content))[0])[0]);
            Assert.Equal("1.3.6.1.5.5.7.7.1", DerObjectIdentifier.GetInstance(control[1]).Id);
            // The value set holds one CMCStatusInfo, laid out as status, body list, status string
            // and other info, which is why the tests read indexes 0, 2 and 3.
            return Asn1Sequence.GetInstance(Asn1Set.GetInstance(control[2])[0]);
        }

        /// <summary>
        /// The issuing root CA (key loaded, the PKI policy of IssuanceTests, the tests' exit module
        /// active) and another CA.
        /// </summary>
        public sealed class Authorities : IDisposable
        {
            /// <summary>
            /// xUnit creates this once for the class and disposes it after the class's last test.
            /// The policy and exit-module settings are written first, and ApplyConfiguredSettings
            /// is run after them.
            /// </summary>
            public Authorities()
            {
                this.Issuing = TestRootAuthority.Create();
                this.Other = TestRootAuthority.Create(false);
                IssuanceTests.SetPolicy(this.Issuing.Name);
                using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(this.Issuing.Name))
                {
                    // Makes RecordingExitModule the only active exit module on the issuing CA,
                    // which is where the revocation test reads its notifications.
                    s.Inner.Run(string.Empty, "ActiveExitModules", new[] { "RecordingExitModule" });
                }

                using (var s = CertScriptScope<ServerControlTransaction>.Create(this.Issuing.Name))
                {
                    s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
                }
            }

            internal TestRootAuthority Issuing { get; private set; }

            internal TestRootAuthority Other { get; private set; }

            public void Dispose()
            {
                this.Issuing.Dispose();
                this.Other.Dispose();
            }
        }
    }
}
