/*
 * Tests a certificate authority's CRL handling end to end: issuing base and delta CRLs,
 * republishing, publishing on key load, publication schedules, installing a parent CA's CRL, and
 * refusing to publish. Each test creates a root CA through NewAuthority. That path sets the
 * issuance policy, configures three publication URLs, applies the settings and loads the CRL key.
 * Each service call runs inside its own CertScriptScope, so consecutive helper calls are separate
 * transactions against the same CA. Certificates, CRLs and files created in machine stores or on
 * disk are recorded in fields and removed by Dispose.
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
    using CertificateService.KeySrv;
    using CryptoPro.CertEncode;
    using CryptoPro.ComTypes;
    using CryptoPro.Configuration;
    using CryptoPro.Schedule;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Extension;
    using Xunit;
    using BcCrl = Org.BouncyCastle.X509.X509Crl;
    using X509Crl = CryptoPro.CertEncode.X509Crl;

    /// <summary>
    /// CRLs: issued (also by ServerControl's Apply), published to the file targets and the CA
    /// store, and installed, each transaction run through CertScriptScope&lt;T&gt;.Create on a root
    /// CA whose key signs certificates and CRLs; the CRLs are checked with openssl against the CA
    /// certificate.
    /// </summary>
    public class CrlTests : IDisposable
    {
        /// <summary>
        /// Every CA created through Track; Dispose disposes each one and uses its raw name to find
        /// that CA's certificates and CRLs in the machine stores.
        /// </summary>
        private readonly List<TestRootAuthority> authorities = new List<TestRootAuthority>();

        /// <summary>
        /// Parent CA certificates that NewParent added to the LocalMachine Root store; Dispose
        /// removes them and uses their subjects to delete the parent CRLs.
        /// </summary>
        private readonly List<X509Certificate2> roots = new List<X509Certificate2>();

        /// <summary>
        /// A per-instance temporary folder with a random suffix, so parallel runs or leftovers from
        /// a crashed run never share publication targets.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "crl-tests-" + Guid.NewGuid().ToString("N"));

        public CrlTests()
        {
            // Created before any test configures publication URLs that point into this folder.
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // Authorities are disposed before the stores are cleaned, and their raw names are
            // still read afterwards to match issuers.
            this.authorities.ForEach(a => a.Dispose());
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                // Removes each parent certificate that NewParent added to the trusted root store.
                this.roots.ForEach(root.Remove);
            }

            // The certificates and CRLs of the tests' CAs leave the machine's CA store (Mono's
            // folder) with them.
            List<byte[]> issuers = this.authorities.Select(a => a.RawName).Concat(this.roots.Select(r => r.SubjectName.RawData)).ToList();
            using (var intermediate = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
            {
                intermediate.Open(OpenFlags.ReadWrite);
                // Matches by the subject's DER bytes rather than its display string, so the
                // cleanup does not depend on formatting or encoding of the Cyrillic names.
                intermediate.Certificates.Cast<X509Certificate2>().Where(c => issuers.Any(i => i.SequenceEqual(c.SubjectName.RawData))).ToList().ForEach(intermediate.Remove);
            }

            // Under Mono, CRLs added to the CA store are kept as .crl files in this folder, so
            // they are removed from disk directly.
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "certs", "CA");
            // When the folder does not exist, the loop runs over an empty array and nothing is
            // deleted.
            foreach (string file in Directory.Exists(store) ? Directory.GetFiles(store, "*.crl") : new string[0])
            {
                // Each CRL file is parsed and its issuer DN is compared in DER form with the
                // tracked issuers; CRLs of other issuers are left alone.
                if (issuers.Any(i => i.SequenceEqual(Parse(File.ReadAllBytes(file)).IssuerDN.GetDerEncoded())))
                {
                    File.Delete(file);
                }
            }

            // Recursive, so the copy subfolder, the published CRLs and the openssl scratch files
            // all go with it.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void PublishCrls_Base_ListsTheRevokedCertificatesWithTheirReasonsAndLandsInTheFileTargets()
        {
            // Loading the CRL key already published CRL 1, so the publication below issues base
            // CRL 2.
            TestRootAuthority ca = this.NewAuthority();
            string compromised = Issue(ca, "Один");
            string superseded = Issue(ca, "Два");
            Issue(ca, "Три");
            // Two certificates are revoked with different reasons, and the third stays valid, so
            // the CRL must list exactly two entries.
            Revoke(ca, compromised, RevocationReason.ACMRC_KeyCompromise);
            Revoke(ca, superseded, RevocationReason.ACMRC_Superseded);

            // Requests a base CRL only, without a delta and without republishing.
            Publish(ca, true, false, false);

            Crl row = LastCrl(ca, false);
            byte[] published = File.ReadAllBytes(this.Target(ca, false));
            // The file-URL target must hold exactly the bytes stored in the repository row.
            Assert.Equal(row.RawCrl, published);
            // The second, plain-path target receives the same bytes under the copy folder.
            Assert.Equal(published, File.ReadAllBytes(Path.Combine(this.folder, "copy", new SanitizedName(ca.Name) + ".crl")));
            // Openssl checks the signature against the CA certificate and prints the reasons and
            // the distribution point in readable form.
            string text = this.Openssl(ca, published, "-noout -text");
            Assert.Contains("verify OK", text);
            Assert.Contains("Key Compromise", text);
            Assert.Contains("Superseded", text);
            // The sanitized name can contain spaces; the http URL in the IDP carries them as %20,
            // while the file targets keep them as they are.
            Assert.Contains("URI:http://pki.test/" + new SanitizedName(ca.Name).ToString().Replace(" ", "%20") + ".crl", text);

            BcCrl crl = Parse(published);
            Assert.Equal(2, row.Number);
            // Reason codes follow RFC 5280: keyCompromise is 1 and superseded is 4; the keys are
            // serial numbers in the hex format Entries produces.
            Assert.Equal(new Dictionary<string, int> { { compromised, 1 }, { superseded, 4 } }, Entries(crl));
            Assert.Equal(2, row.EntryCount);
            // The row's timestamps are compared in UTC with the values encoded in the CRL itself.
            Assert.Equal(row.ThisUpdate.UtcDateTime, crl.ThisUpdate);
            Assert.Equal(row.NextUpdate.UtcDateTime, crl.NextUpdate.Value);
            Assert.Equal((int)CrlPublishIndications.CR_PUB_POSTPUBLISH, row.PublishInfo);
            // Publication also puts the CRL into the LocalMachine CA store, where Dispose later
            // finds it by issuer.
            Assert.Contains(X509StoreUtility.RetrieveCrlsFromStore(new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine)), c => c.RawData.SequenceEqual(published));
        }

        [Fact]
        public void PublishCrls_Delta_ListsTheChangesSinceItsBaseAndNamesTheBase()
        {
            // The certificate named "before" is revoked before deltas are enabled, and the
            // certificate named "after" is revoked after that point.
            TestRootAuthority ca = this.NewAuthority();
            string before = Issue(ca, "До базового");
            string after = Issue(ca, "После базового");
            string held = Issue(ca, "Приостановленный");
            Issue(ca, "Действующий");
            Revoke(ca, before, RevocationReason.ACMRC_CessationOfOperation);

            // Applying the delta period publishes a base that names the freshest CRL, and its delta.
            this.EnableDeltas(ca);
            // Applying the delta settings issued a base and a delta that share number 2, so
            // LastCrl picks between them by the MinBase filter.
            Crl baseRow = LastCrl(ca, false);
            Assert.Equal(2, baseRow.Number);
            Assert.Equal(2, LastCrl(ca, true).Number);
            // The "+" before .crl is the delta's name in the Freshest CRL URL, matching the delta
            // file target built by Target.
            Assert.Contains("URI:http://pki.test/" + new SanitizedName(ca.Name).ToString().Replace(" ", "%20") + "+.crl", this.Openssl(ca, baseRow.RawCrl, "-noout -text"));

            Revoke(ca, after, RevocationReason.ACMRC_AffiliationChanged);
            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(ca.Name))
            {
                // A hold followed by a release leaves this certificate on the delta, to be removed
                // from relying parties' lists.
                s.Inner.HoldCertificate(held, null, null, null);
            }

            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(ca.Name))
            {
                s.Inner.UnholdCertificate(held);
            }

            // Requests only a delta; the base stays at number 2.
            Publish(ca, false, true, false);

            Crl deltaRow = LastCrl(ca, true);
            byte[] delta = File.ReadAllBytes(this.Target(ca, true));
            Assert.Equal(deltaRow.RawCrl, delta);
            Assert.Contains("verify OK", this.Openssl(ca, delta, "-noout"));
            BcCrl crl = Parse(delta);
            Assert.Equal(3, deltaRow.Number);

            // The delta names the oldest base still valid (the key load's) and lists what was
            // revoked or released since that base's thisUpdate; the newer base lists what was
            // revoked before it.
            Assert.Equal(1, deltaRow.MinBase);
            // The Delta CRL Indicator extension holds the base number that the row stores as
            // MinBase.
            Assert.Equal(1, DerInteger.GetInstance(X509ExtensionUtilities.FromExtensionValue(crl.GetExtensionValue(X509Extensions.DeltaCrlIndicator))).Value.IntValue);
            Assert.Equal(new Dictionary<string, int> { { before, 5 } }, Entries(Parse(baseRow.RawCrl)));
            // The "before" revocation still appears because it happened after base 1's thisUpdate;
            // "after" carries affiliationChanged (3), and the released hold carries removeFromCRL
            // (8).
            Assert.Equal(new Dictionary<string, int> { { before, 5 }, { after, 3 }, { held, 8 } }, Entries(crl));

            // The delta has its base's scope, so relying parties can combine the two.
            Asn1OctetString baseIdp = Parse(baseRow.RawCrl).GetExtensionValue(X509Extensions.IssuingDistributionPoint);
            Assert.NotNull(baseIdp);
            // The issuing distribution points are compared byte for byte as extension values.
            Assert.Equal(baseIdp, crl.GetExtensionValue(X509Extensions.IssuingDistributionPoint));
        }

        [Fact]
        public void PublishCrls_Republish_PropagatesTheLastCrlsAgainWithoutIssuing()
        {
            TestRootAuthority ca = this.NewAuthority();
            // Base CRL 2 is issued and published once.
            Publish(ca, true, false, false);
            Crl issued = LastCrl(ca, false);
            // Deleting the published file means only the republication below can bring it back.
            File.Delete(this.Target(ca, false));

            // With republish set, the last base is sent to the targets again instead of issuing a
            // new one.
            Publish(ca, true, false, true);

            Crl republished = LastCrl(ca, false);
            // Same row and a second publish attempt show that nothing new was issued.
            Assert.Equal(issued.RowId, republished.RowId);
            Assert.Equal(2, republished.PublishAttempts);
            Assert.Equal(issued.RawCrl, File.ReadAllBytes(this.Target(ca, false)));
        }

        /// <summary>
        /// Deltas disabled while no key signs CRLs: the last base still names a freshest CRL, so a
        /// republication propagates the last delta again instead of issuing one.
        /// </summary>
        [Fact]
        public void PublishCrls_RepublishWithDeltasDisabled_PropagatesTheLastDelta()
        {
            TestRootAuthority ca = this.NewAuthority();
            // Produces the delta with MinBase set whose row is expected to be reused below.
            this.EnableDeltas(ca);
            Crl delta = LastCrl(ca, true);
            // With both signing uses disabled, no key can sign a new CRL, so a new delta could not
            // be issued.
            ca.Control(SigningCertControls.DisableCrlSigning);
            ca.Control(SigningCertControls.DisableCertificateSigning);
            Configure(ca, "CRLDeltaPeriodUnits", 0);
            // Turning the delta period units to 0 disables deltas once the settings are applied.
            Apply(ca);
            // Removes the delta file so that the republication must write it again.
            File.Delete(this.Target(ca, true));

            Publish(ca, true, false, true);

            Crl republished = LastCrl(ca, true);
            Assert.Equal(delta.RowId, republished.RowId);
            Assert.Equal(2, republished.PublishAttempts);
            Assert.Equal(delta.RawCrl, File.ReadAllBytes(this.Target(ca, true)));
        }

        [Fact]
        public void PublishCrlOnKeyLoad_PublishesABaseCrlWhenNoneIsCurrentOnly()
        {
            TestRootAuthority ca = this.NewAuthority();

            // Created by Prepare's CRL-key load; no publication was requested explicitly.
            Crl first = LastCrl(ca, false);
            Assert.Equal(1, first.Number);
            Assert.Equal(first.RawCrl, File.ReadAllBytes(this.Target(ca, false)));
            Assert.Contains("verify OK", this.Openssl(ca, first.RawCrl, "-noout"));

            using (var s = CertScriptScope<ReleasePrivateKeyTransaction>.Create(ca.Name))
            {
                // Releases the CRL-signing key at index 0, so that the following Acquire is a
                // fresh key load.
                s.Inner.Run(0, AuthorityKeyUsage.CrlSigning);
            }

            ca.Acquire(0, AuthorityKeyUsage.CrlSigning);
            // The same row comes back because CRL 1 is still current, so loading the key again
            // published nothing.
            Assert.Equal(first.RowId, LastCrl(ca, false).RowId);
        }

        [Fact]
        public void GetCrlPubInfo_GivesTheNextScheduledPublicationAndItsOverlap()
        {
            TestRootAuthority ca = this.NewAuthority();
            // The configured task name is looked up first, and then its schedule, or the default
            // schedule when none is stored.
            Schedule schedule = CrlPublicationTaskScheduler.Create().GetScheduleOrDefault((string)GetConfigEntry(ca, "!", "CrlPublicationTask"));

            CertificateService.CrlIssuer.CrlPubInfo info;
            using (var s = CertScriptScope<PublishCrlsTransaction>.Create(ca.Name))
            {
                // Passing false asks for the base CRL's information.
                info = s.Inner.GetCrlPubInfo(false);
            }

            // Expected and actual next run are both computed from the schedule relative to the
            // current time, so a run that crosses a boundary between the two computations could
            // see them differ.
            Assert.Equal(new DateTimeOffset(schedule.NextRunTimeAfter(DateTime.Now)), info.NextPublish);
            // A tenth of the weekly period, no more than 12 hours.
            Assert.Equal(TimeSpan.FromHours(12), info.ActingCRLOverlapPeriod);
        }

        [Fact]
        public void ServerControlApply_ChangedSchedules_ReachTheKeyServiceAndRunningSettingsAndPublish()
        {
            TestRootAuthority ca = this.NewAuthority();
            var task = (string)GetConfigEntry(ca, "!", "CrlPublicationTask");
            // A schedule that starts in one hour and repeats every two days, which differs from
            // whatever the default is.
            var schedule = new Schedule(DateTime.Now.AddHours(1), TimeSpan.FromDays(2));
            Configure(ca, "CrlPublicationSchedule", schedule.Serialize());

            // Applying the changed schedule hands it to the key service under the task name,
            // stores it in the running settings, and publishes base CRL 2.
            Apply(ca);

            Assert.Equal(schedule.Serialize(), KeySrvAdmin.Instance.RetrieveSchedule(task));
            Assert.Equal(schedule.Serialize(), GetConfigEntry(ca, "!", "CrlPublicationSchedule"));
            Crl crl = LastCrl(ca, false);
            Assert.Equal(2, crl.Number);
            // The new CRL's next publication is the schedule's first start, an hour from now.
            Assert.Equal(new DateTimeOffset(schedule.StartBoundary), crl.NextPublish);

            // A new base period alone publishes a base CRL too.
            Configure(ca, "CRLPeriodUnits", 2);
            Apply(ca);
            // Only the base period changed this time, yet a base CRL 3 is still issued.
            Assert.Equal(3, LastCrl(ca, false).Number);
        }

        [Fact]
        public void InstallCACrl_Sst_PutsTheParentCrlInTheCAStore_AndTheChainCmsCarriesIt()
        {
            ParentAuthority parent = this.NewParent();
            // Created without Prepare, so the CA is made subordinate before any key or publication
            // settings.
            TestRootAuthority ca = this.Track(TestRootAuthority.Create(false));
            Configure(ca, "CAType", (int)AuthorityType.Subordinate);
            Apply(ca);
            X509Certificate2 certificate = parent.Issue(ca);
            // Importing the SST built from the parent-signed certificate installs it as this CA's
            // certificate.
            ca.Import(ca.Sst(certificate));
            byte[] parentCrl = parent.Crl(DateTime.UtcNow);

            // The parent CRL arrives wrapped in a serialized store, like a CA's CRL cache.
            InstallCACrlTransaction.Run(Sst(parentCrl));

            Assert.Contains(X509StoreUtility.RetrieveCrlsFromStore(new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine)), c => c.RawData.SequenceEqual(parentCrl));

            // The key loads once the chain's revocation can be checked.
            ca.Acquire(0, AuthorityKeyUsage.CertificateSigning);
            // Prepare now loads the CRL key, which publishes the CA's own base CRL that caCms must
            // carry.
            this.Prepare(ca);

            byte[] caCms, chainCms;
            using (var s = CertScriptScope<GetCACertCrlCollectionTransaction>.Create(ca.Name))
            {
                // The first CMS holds the CA's own certificate and CRL; the second holds the
                // parent's certificate and CRL.
                s.Inner.Run(out caCms, out chainCms);
            }

            var own = new SignedCms();
            own.Decode(caCms);
            Assert.Equal(certificate.Thumbprint, own.Certificates.Cast<X509Certificate2>().Single().Thumbprint);
            Assert.Equal(new[] { LastCrl(ca, false).RawCrl }, Crls(caCms));

            var chain = new SignedCms();
            chain.Decode(chainCms);
            Assert.Equal(parent.Certificate.Thumbprint, chain.Certificates.Cast<X509Certificate2>().Single().Thumbprint);
            Assert.Equal(new[] { parentCrl }, Crls(chainCms));
        }

        [Fact]
        public void InstallCACrl_Pkcs7_ReplacesTheOlderCrlOfTheIssuer()
        {
            ParentAuthority parent = this.NewParent();
            // Two CRLs from the same parent an hour apart; the later thisUpdate also gives a
            // higher CRL number.
            byte[] older = parent.Crl(DateTime.UtcNow.AddHours(-1));
            byte[] newer = parent.Crl(DateTime.UtcNow);
            InstallCACrlTransaction.Run(Sst(older));

            // The newer CRL arrives as PKCS#7 and must replace the older one of the same issuer in
            // the CA store, not sit beside it.
            InstallCACrlTransaction.Run(Pkcs7(newer));

            List<X509Crl> installed = X509StoreUtility.RetrieveCrlsFromStore(new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine)).ToList();
            Assert.Contains(installed, c => c.RawData.SequenceEqual(newer));
            Assert.DoesNotContain(installed, c => c.RawData.SequenceEqual(older));
        }

        [Fact]
        public void InstallCACrl_RefusesDataThatIsNoStore()
        {
            // A short DER value that is neither a serialized store nor a PKCS#7 structure.
            var e = Assert.Throws<CryptographicException>(() => InstallCACrlTransaction.Run(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }));
            Assert.Equal("Неверный формат кэша CRL", e.Message);
        }

        [Fact]
        public void PublishCrls_IsRefusedPastTheLicensedRaUsers()
        {
            TestRootAuthority ca = this.NewAuthority();
            var name = new Name(false);
            name["CN"] = "ЦР";
            using (var s = CertScriptScope<NewRegAuthorityTransaction>.Create(ca.Name))
            {
                // Registers one registration authority for the test account, so that the
                // registration info set to 1 below makes publication refused.
                s.Inner.Run(TestRootAuthority.Account, name, null, null);
            }

            try
            {
                // The finally block restores 0 even when an assertion fails, because every test
                // shares the same in-memory store.
                UpdateRegInfo(ca, 1);
                var e = Assert.Throws<InvalidOperationException>(() => Publish(ca, true, false, false));
                Assert.Equal("Лицензия недействительна или истекла", e.Message);
            }
            finally
            {
                UpdateRegInfo(ca, 0);
            }

            // The refused publication issued nothing, so the key-load CRL 1 is still the latest
            // base.
            Assert.Equal(1, LastCrl(ca, false).Number);
        }

        [Fact]
        public void PublishCrls_IsRefusedWithoutALoadedCrlKey()
        {
            // Created without Prepare, so no CRL-signing key has been loaded.
            TestRootAuthority ca = this.Track(TestRootAuthority.Create());

            var e = Assert.Throws<InvalidOperationException>(() => Publish(ca, true, false, false));
            Assert.Contains("не загружены все предназначенные для изготовления CRL ключи", e.Message);
        }

        private static string Issue(TestRootAuthority ca, string commonName)
        {
            var generator = new RsaKeyPairGenerator();
            // A throwaway 1024-bit RSA key is enough for a request whose only purpose is to get a
            // certificate revoked.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            byte[] request = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=x"), key.Public, null, key.Private).GetEncoded();
            // The subject comes from the request attributes, so the "CN=x" in the request itself
            // does not decide the certificate's name.
            CertRequestTransaction tx = IssuanceTests.Submit(ca.Name, request, IssuanceTests.Attributes("User", "CN=" + commonName));
            // On failure, the disposition message becomes the assertion message.
            Assert.True(tx.RegDisposition == ReqDispositionId.Issued, tx.DispositionMessage);
            // X509Certificate2.SerialNumber gives uppercase hex with no separators, which is the
            // same form Entries uses for its keys.
            return new X509Certificate2(tx.EncodedCert).SerialNumber;
        }

        private static void Revoke(TestRootAuthority ca, string serialNumber, RevocationReason reason)
        {
            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(ca.Name))
            {
                // The null argument stands for the reason's optional third parameter; the call
                // ends with the scope's disposal.
                s.Inner.RevokeCertificate(serialNumber, reason, null);
            }
        }

        private static void Publish(TestRootAuthority ca, bool baseCrl, bool deltaCrl, bool republish)
        {
            using (var s = CertScriptScope<PublishCrlsTransaction>.Create(ca.Name))
            {
                // The two trailing nulls are passed unset; the flags choose base, delta and
                // republication.
                s.Inner.Run(baseCrl, deltaCrl, republish, null, null);
            }
        }

        private static Crl LastCrl(TestRootAuthority ca, bool delta)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca.Name))
            {
                Guid authorityId = s.Inner.Current.Authority.AuthorityId;
                // Rows with a nonzero MinBase are deltas; the highest number wins, and First
                // throws when the CA has no CRL of that kind.
                return s.Inner.Current.Repository.Crls
                    .Where(c => c.Authority.AuthorityId == authorityId && (c.MinBase != 0) == delta)
                    .OrderByDescending(c => c.Number)
                    .First();
            }
        }

        private static object GetConfigEntry(TestRootAuthority ca, string path, string name)
        {
            using (var s = CertScriptScope<GetConfigEntryTransaction>.Create(ca.Name))
            {
                return s.Inner.Run(path, name);
            }
        }

        private static void Configure(TestRootAuthority ca, string name, object value)
        {
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca.Name))
            {
                // Writes to the empty path, which is the CA's own configuration node; the change
                // takes effect only after Apply.
                s.Inner.Run(string.Empty, name, value);
            }
        }

        private static void Apply(TestRootAuthority ca)
        {
            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca.Name))
            {
                // Applying the configured settings makes schedule, period and URL changes take
                // effect, and it can publish CRLs.
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }
        }

        private static void UpdateRegInfo(TestRootAuthority ca, int count)
        {
            // Called before the scope is created, so the update runs with the grant in place.
            GrantPrivilegesToRunTransaction.Admin();
            using (var s = CertScriptScope<UpdateRegInfoTransaction>.Create(ca.Name))
            {
                s.Inner.Run(count, false);
            }
        }

        private static BcCrl Parse(byte[] raw)
        {
            // BouncyCastle's parser gives access to the raw extensions, which the assertions read
            // by OID.
            return new X509CrlParser().ReadCrl(raw);
        }

        /// <summary>Serial number (hex) and reason code of each entry.</summary>
        private static Dictionary<string, int> Entries(BcCrl crl)
        {
            // ToDictionary throws on a duplicate serial, so each certificate must appear only once
            // in the CRL.
            return crl.GetRevokedCertificates().Cast<X509CrlEntry>().ToDictionary(
                e => BitConverter.ToString(e.SerialNumber.ToByteArrayUnsigned()).Replace("-", string.Empty),
                e => DerEnumerated.GetInstance(X509ExtensionUtilities.FromExtensionValue(e.GetExtensionValue(X509Extensions.ReasonCode))).Value.IntValue);
        }

        private static byte[][] Crls(byte[] cms)
        {
            var signedData = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content);
            // A SignedData without a CRL set yields an empty array, so the comparison with an
            // expected array does not hit null.
            return signedData.CRLs == null ? new byte[0][] : signedData.CRLs.Cast<Asn1Encodable>().Select(c => c.GetDerEncoded()).ToArray();
        }

        /// <summary>A serialized store (SST) holding the CRL (element 33).</summary>
        private static byte[] Sst(byte[] crl)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The fields are written little-endian by BinaryWriter: two leading header words,
                // then the element's id 33, the value 1 and the CRL length.
                writer.Write(0u);
                writer.Write(0x54524543u);
                writer.Write(33u);
                writer.Write(1u);
                writer.Write((uint)crl.Length);
                writer.Write(crl);
                // Twelve zero bytes follow the single element.
                writer.Write(new byte[12]);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static byte[] Pkcs7(byte[] crl)
        {
            // A degenerate SignedData with no digest algorithms, empty content, no certificates,
            // the CRL in its CRL set, and no signer infos.
            var signedData = new Org.BouncyCastle.Asn1.Cms.SignedData(
                new DerSet(),
                new Org.BouncyCastle.Asn1.Cms.ContentInfo(Org.BouncyCastle.Asn1.Cms.CmsObjectIdentifiers.Data, null),
                null,
                new DerSet(Asn1Object.FromByteArray(crl)),
                new DerSet());
            return new Org.BouncyCastle.Asn1.Cms.ContentInfo(Org.BouncyCastle.Asn1.Cms.CmsObjectIdentifiers.SignedData, signedData).GetEncoded();
        }

        /// <summary>
        /// A root CA whose key signs certificates and CRLs (the CRL key's loading publishes CRL 1),
        /// under the issuance policy, publishing base and delta CRLs to two file targets (a file
        /// URL and a plain path) and naming an http URL in the IDP and the Freshest CRL extension.
        /// </summary>
        private TestRootAuthority NewAuthority()
        {
            // Track comes first, so that Dispose cleans up the CA even when Prepare fails.
            return this.Prepare(this.Track(TestRootAuthority.Create()));
        }

        private TestRootAuthority Prepare(TestRootAuthority ca)
        {
            // The policy, the publication URLs and the applied settings must all be in place
            // before the CRL key loads, because that load publishes CRL 1 to the targets.
            IssuanceTests.SetPolicy(ca.Name);
            // The plain-path target writes into this subfolder, so it has to exist before any
            // publication.
            Directory.CreateDirectory(Path.Combine(this.folder, "copy"));
            Configure(ca, "CRLPublicationURLs", new[]
            {
                "65:file://" + this.folder + "/%3%8%9.crl",
                "1:" + Path.Combine(this.folder, "copy") + "/%3%8%9.crl",
                "132:http://pki.test/%3%8%9.crl",
            });
            // The URLs reach the running settings only through Apply.
            Apply(ca);
            // Loading the CRL-signing key is what publishes CRL 1, which the tests later find in
            // the repository and in the targets.
            ca.Acquire(0, AuthorityKeyUsage.CrlSigning);
            return ca;
        }

        private void EnableDeltas(TestRootAuthority ca)
        {
            // Sets a delta period of one day; Apply then publishes a base that names its delta,
            // plus that delta.
            Configure(ca, "CRLDeltaPeriod", "Days");
            Configure(ca, "CRLDeltaPeriodUnits", 1);
            Apply(ca);
        }

        private TestRootAuthority Track(TestRootAuthority ca)
        {
            // Registered for Dispose before the caller does anything that could fail.
            this.authorities.Add(ca);
            return ca;
        }

        private ParentAuthority NewParent()
        {
            var parent = new ParentAuthority();
            // Recorded before it is added, so Dispose removes it even if the store operation
            // fails.
            this.roots.Add(parent.Certificate);
            using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                root.Open(OpenFlags.ReadWrite);
                // Trusting the parent in the machine root store lets the subordinate CA's chain
                // build.
                root.Add(parent.Certificate);
            }

            return parent;
        }

        private string Target(TestRootAuthority ca, bool delta)
        {
            // The file-URL target's name: the sanitized CA name, "+" for a delta, then .crl.
            return Path.Combine(this.folder, new SanitizedName(ca.Name) + (delta ? "+" : string.Empty) + ".crl");
        }

        /// <summary>openssl crl on the CRL, checked against the CA certificate; its output.</summary>
        private string Openssl(TestRootAuthority ca, byte[] crl, string arguments)
        {
            // Both scratch files are overwritten on each call, so one fixed pair of names is
            // enough.
            File.WriteAllBytes(Path.Combine(this.folder, "check.crl"), crl);
            // openssl's -CAfile expects PEM, so the DER certificate is wrapped in base64 between
            // the certificate markers.
            File.WriteAllText(Path.Combine(this.folder, "ca.pem"), "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(ca.Certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            var start = new ProcessStartInfo("openssl", "crl -inform DER -in check.crl -CAfile ca.pem " + arguments)
            {
                WorkingDirectory = this.folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // The verification result is printed on standard error, so both streams are joined
                // into the text the tests search.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test and shows openssl's output as the message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        /// <summary>A CA outside this service: its key and self-signed certificate made here.</summary>
        private sealed class ParentAuthority
        {
            private readonly AsymmetricCipherKeyPair key;

            /// <summary>
            /// A random suffix makes each parent's DN unique, so issuer matching in Dispose and the
            /// CRL replacement by issuer never mix parents from different tests.
            /// </summary>
            private readonly X509Name name = new X509Name("CN=Parent CA " + Guid.NewGuid().ToString("N").Substring(0, 8) + ", O=Test");

            public ParentAuthority()
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                this.key = generator.GenerateKeyPair();
                // Self-signed: Sign always uses this parent's name and key as issuer, and here the
                // subject is the same name and key.
                this.Certificate = this.Sign(this.name, this.key.Public, 0);
            }

            public X509Certificate2 Certificate { get; private set; }

            /// <summary>The CA certificate of the test CA, for the key in its container.</summary>
            public X509Certificate2 Issue(TestRootAuthority ca)
            {
                // UseExistingKey opens the test CA's container without creating a key, so the
                // certificate certifies the key the CA already holds.
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(ca.Container.ProviderType, ca.Container.ProviderName, ca.Container.KeyContainerName) { Flags = ca.Container.Flags | CspProviderFlags.UseExistingKey }))
                {
                    // The subject is the CA's own DER name, so the certificate matches the CA it
                    // is imported into.
                    return this.Sign(X509Name.GetInstance(Asn1Object.FromByteArray(ca.RawName)), DotNetUtilities.GetRsaPublicKey(rsa), 0);
                }
            }

            public byte[] Crl(DateTime thisUpdate)
            {
                var generator = new X509V2CrlGenerator();
                generator.SetIssuerDN(this.name);
                generator.SetThisUpdate(thisUpdate);
                generator.SetNextUpdate(thisUpdate.AddDays(7));
                // One entry, serial 12345, revoked five minutes before thisUpdate with reason 1.
                generator.AddCrlEntry(BigInteger.ValueOf(12345), thisUpdate.AddMinutes(-5), 1);
                // The CRL number is thisUpdate in whole seconds of ticks, so a CRL an hour later
                // gets a number 3600 higher.
                generator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(thisUpdate.Ticks / TimeSpan.TicksPerSecond)));
                // Computed from the same public key as the parent certificate's subject key
                // identifier, so the CRL points at that certificate.
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(this.key.Public));
                return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", this.key.Private)).GetEncoded();
            }

            private X509Certificate2 Sign(X509Name subject, AsymmetricKeyParameter publicKey, int caVersion)
            {
                var generator = new X509V3CertificateGenerator();
                // A random 64-bit value plus one, so the serial is always positive and never zero.
                generator.SetSerialNumber(new BigInteger(64, new SecureRandom()).Add(BigInteger.One));
                generator.SetIssuerDN(this.name);
                generator.SetSubjectDN(subject);
                // Starting ten minutes back, the certificate is already valid when it is checked
                // right away.
                generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-10));
                generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
                generator.SetPublicKey(publicKey);
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
                generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(this.key.Public));
                // Marks the certificate with CA version 0 in the service's CA-version extension.
                generator.AddExtension(X509CAVersionExtension.CAVersionOid, false, new DerInteger(caVersion));
                return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", this.key.Private)).GetEncoded());
            }
        }
    }
}
