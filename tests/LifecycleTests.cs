/*
 * These tests drive the life of certificate authority instances through the same transactions the
 * host runs. Each step opens its own CertScriptScope<T>.Create scope and disposes it before the
 * next step reads the result, so a change is always checked through a fresh transaction. The small
 * helpers at the bottom of LifecycleTests each wrap one such scope, and the CRL task test calls
 * them too. Every CA gets a name with a random suffix, so tests that share one CA store don't
 * collide, and list checks use Contains because other tests' CAs may be present. A node path that
 * starts with "!" reads the running settings, while other paths read the configured settings.
 */
namespace Security.Tests
{
    using System;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Threading;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CertificateService.Security;
    using CryptoPro.CertEncode;
    using CryptoPro.Configuration;
    using CryptoPro.Schedule;
    using Xunit;

    /// <summary>
    /// The life of a CA instance (its configuration entries, security and ServerControl's Reset),
    /// each transaction run as the service host runs it: through CertScriptScope&lt;T&gt;.Create.
    /// </summary>
    public class LifecycleTests
    {
        /// <summary>
        /// The name contains '#' so that its sanitized form differs from it. The test then checks
        /// that each of the three aliases opens the same CA.
        /// </summary>
        [Fact]
        public void NewAuthority_RegistersTheNameItsSanitizedFormsAndTheDefaults()
        {
            string name = UniqueName("Test CA #1");
            string sanitized = new SanitizedName(name).ToString();
            // For example, "Test CA #1 3f9c01ab" is expected to sanitize to "Test CA !00231
            // 3f9c01ab": only the '#' is replaced.
            Assert.Equal(name.Replace("#", "!0023"), sanitized);

            CreateAuthority(name);

            // The CA opens under its name, its sanitized name and its short name.
            foreach (string alias in new[] { name, sanitized, new SanitizedShortName(name).ToString() })
            {
                // An empty node path reads the configured root node, and CommonName keeps the
                // original, unsanitized name whichever alias opened the CA.
                Assert.Equal(name, GetConfigEntry(alias, string.Empty, "CommonName"));
            }

            // CreateAuthority defaults to PROV_RSA_AES with hash 0, so these are the values the
            // transaction chooses on its own: the AES provider, SHA-256, a 2048-bit renewal key,
            // weekly CRLs and a request disposition of 1 in the default policy module.
            Assert.Equal(24, GetConfigEntry(name, "CSP", "ProviderType"));
            Assert.Equal("Microsoft Enhanced RSA and AES Cryptographic Provider", GetConfigEntry(name, "CSP", "Provider"));
            Assert.Equal(OidInfoFinder.CALG_SHA_256, GetConfigEntry(name, "CSP", "HashAlgorithm"));
            Assert.Equal(2048, GetConfigEntry(name, "CSP", "RenewalKeyLength"));
            Assert.Equal(1, GetConfigEntry(name, @"PolicyModules\CertificateAuthority_MicrosoftDefault.Policy", "RequestDisposition"));
            Assert.Equal("Weeks", GetConfigEntry(name, string.Empty, "CRLPeriod"));

            // Configured and running settings start out the same.
            Assert.Equal(GetConfigEntry(name, string.Empty, "CrlPublicationTask"), GetConfigEntry(name, "!", "CrlPublicationTask"));

            // Both CRL publication tasks exist with the schedules the settings hold.
            var scheduler = CrlPublicationTaskScheduler.Create();
            // Each task entry is paired with its schedule entry by name: "CrlPublicationTask"
            // becomes "CrlPublicationSchedule" and "CrlDeltaPublicationTask" becomes
            // "CrlDeltaPublicationSchedule".
            foreach (string entry in new[] { "CrlPublicationTask", "CrlDeltaPublicationTask" })
            {
                var task = (string)GetConfigEntry(name, string.Empty, entry);
                string schedule = (string)GetConfigEntry(name, string.Empty, entry.Replace("Task", "Schedule"));
                // The task name stored in the settings is looked up in the scheduler, and its live
                // schedule must match the schedule string the settings hold.
                Assert.True(scheduler.GetScheduleOrDefault(task).Match(schedule));
            }
        }

        /// <summary>
        /// A name counts as taken whatever its letter case and whether it is given raw or
        /// sanitized, and each attempt to reuse it throws ArgumentOutOfRangeException.
        /// </summary>
        [Fact]
        public void NewAuthority_RefusesATakenNameInAnySpelling()
        {
            string name = UniqueName("Dup CA #2");
            CreateAuthority(name);

            Assert.Throws<ArgumentOutOfRangeException>(() => CreateAuthority(name));
            // Upper-casing leaves the GUID suffix as the same letters in another case, so this
            // only passes if name matching ignores case.
            Assert.Throws<ArgumentOutOfRangeException>(() => CreateAuthority(name.ToUpperInvariant()));
            Assert.Throws<ArgumentOutOfRangeException>(() => CreateAuthority(new SanitizedName(name).ToString()));
        }

        /// <summary>
        /// With hash 0 the transaction picks a hash the provider can sign with. For PROV_RSA_FULL
        /// that is SHA-1, and explicitly asking for SHA-256 with that provider is refused.
        /// </summary>
        [Fact]
        public void NewAuthority_ChoosesTheHashTheProviderSignsWithAndRefusesOneItCannot()
        {
            string name = UniqueName("Sha1 CA");
            CreateAuthority(name, CryptProvider.PROV_RSA_FULL, 0);

            Assert.Equal(1, GetConfigEntry(name, "CSP", "ProviderType"));
            Assert.Equal("Microsoft Strong Cryptographic Provider", GetConfigEntry(name, "CSP", "Provider"));
            Assert.Equal(OidInfoFinder.CALG_SHA1, GetConfigEntry(name, "CSP", "HashAlgorithm"));

            // The rejected CA gets its own unique name, so the InvalidOperationException comes
            // from the provider and hash pair, not from a duplicate name.
            Assert.Throws<InvalidOperationException>(() => CreateAuthority(UniqueName("Bad hash CA"), CryptProvider.PROV_RSA_FULL, OidInfoFinder.CALG_SHA_256));
        }

        [Fact]
        public void OpeningAnUnknownAuthority_Throws()
        {
            // Only the fact that opening fails is checked, not the exception type.
            Assert.ThrowsAny<Exception>(() => GetConfigEntry(UniqueName("No such CA"), string.Empty, "CAType"));
        }

        [Fact]
        public void EnumInstance_ListsTheCommonNames()
        {
            string first = UniqueName("Enum CA A");
            string second = UniqueName("Enum CA B");
            CreateAuthority(first);
            CreateAuthority(second);

            string[] names;
            // Create without a CA name gives a transaction over the whole store.
            using (var s = CertScriptScope<EnumInstanceTransaction>.Create())
            {
                // The result holds common names, not sanitized ones, and may include CAs from
                // other tests.
                names = s.Inner.Run();
            }

            Assert.Contains(first, names);
            Assert.Contains(second, names);
        }

        [Fact]
        public void GetAuthority_ReturnsTheBaseNameOfOneOrAll()
        {
            string name = UniqueName("Get CA");
            // CreateAuthority returns the encoded "CN=..., O=Test" name it built, which is the
            // exact byte sequence expected back.
            byte[] rawName = CreateAuthority(name);

            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(name))
            {
                Assert.Equal(rawName, s.Inner.Run());
            }

            // Without a CA name, Runs yields the base name of every CA. byte[] has no value
            // equality, so each entry is compared with SequenceEqual.
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create())
            {
                Assert.Contains(s.Inner.Runs(), raw => raw.SequenceEqual(rawName));
            }
        }

        [Fact]
        public void SetAuthority_MergesTheGivenNameIntoTheBaseName()
        {
            string name = UniqueName("Set CA");
            CreateAuthority(name);

            // The update carries C and O but no CN.
            byte[] update = new X500DistinguishedName("C=RU, O=Other").RawData;
            using (var s = CertScriptScope<SetAuthorityTransaction>.Create(name))
            {
                s.Inner.Run(update);
            }

            // GetRawName reads the stored base name back through a separate
            // GetAuthorityTransaction. The CN must survive the merge, and both attributes from the
            // update must appear.
            string merged = new X500DistinguishedName(GetRawName(name)).Name;
            Assert.Contains("CN=" + name, merged);
            Assert.Contains("O=Other", merged);
            Assert.Contains("C=RU", merged);
        }

        [Fact]
        public void RenameAuthority_MovesTheCAToTheNewName()
        {
            string name = UniqueName("Old CA");
            string newName = UniqueName("New CA");
            CreateAuthority(name);

            using (var s = CertScriptScope<RenameAuthorityTransaction>.Create(name))
            {
                s.Inner.Run(newName);
            }

            // The old name must no longer open a CA.
            Assert.ThrowsAny<Exception>(() => GetConfigEntry(name, string.Empty, "CAType"));
            // Only the CN follows the rename: the O=Test given at creation is kept.
            Assert.Equal("CN=" + newName + ", O=Test", new X500DistinguishedName(GetRawName(newName)).Name);
            Assert.Contains(newName, EnumInstances());
            Assert.DoesNotContain(name, EnumInstances());

            using (var s = CertScriptScope<RenameAuthorityTransaction>.Create(newName))
            {
                // An empty new name is refused with ArgumentException or a subclass of it.
                Assert.ThrowsAny<ArgumentException>(() => s.Inner.Run(string.Empty));
            }
        }

        [Fact]
        public void RemoveAuthority_RemovesTheCAAndItsTasks()
        {
            string name = UniqueName("Removed CA");
            CreateAuthority(name);
            // Both task names are read from the running settings before removal, because
            // afterwards the CA can no longer be opened to read them.
            var task = (string)GetConfigEntry(name, "!", "CrlPublicationTask");
            var deltaTask = (string)GetConfigEntry(name, "!", "CrlDeltaPublicationTask");

            using (var s = CertScriptScope<RemoveAuthorityTransaction>.Create(name))
            {
                s.Inner.Run();
            }

            Assert.ThrowsAny<Exception>(() => GetConfigEntry(name, string.Empty, "CAType"));
            Assert.DoesNotContain(name, EnumInstances());
            var scheduler = CrlPublicationTaskScheduler.Create();
            // GetScheduleOrDefault gives null for a task that no longer exists.
            Assert.Null(scheduler.GetScheduleOrDefault(task));
            Assert.Null(scheduler.GetScheduleOrDefault(deltaTask));

            // Its names are free again.
            CreateAuthority(name);
        }

        [Fact]
        public void SetConfigEntry_ChangesTheConfiguredSettingsOnly_AndGetConfigEntryReadsEither()
        {
            string name = UniqueName("Config CA");
            CreateAuthority(name);

            // One call per value type: an int, a string array and a byte array are each written to
            // the configured settings.
            SetConfigEntry(name, @"PolicyModules\CryptoPro.Default", "EditFlags", 0x40);
            SetConfigEntry(name, string.Empty, "CRLPublicationURLs", new[] { "1:file://c/%3%8%9.crl", "2:http://x/%3.crl" });
            SetConfigEntry(name, string.Empty, "Security", new byte[] { 1, 2, 3 });

            Assert.Equal(0x40, GetConfigEntry(name, @"PolicyModules\CryptoPro.Default", "EditFlags"));
            Assert.Equal(new[] { "1:file://c/%3%8%9.crl", "2:http://x/%3.crl" }, GetConfigEntry(name, string.Empty, "CRLPublicationURLs"));
            Assert.Equal(new byte[] { 1, 2, 3 }, GetConfigEntry(name, string.Empty, "Security"));
            // An empty entry name under a node path lists that node's child names.
            Assert.Contains("CryptoPro.Default", (string[])GetConfigEntry(name, "PolicyModules", string.Empty));

            // The running settings (a "!" path) are untouched.
            Assert.Null(GetConfigEntry(name, @"!PolicyModules\CryptoPro.Default", "EditFlags"));
            // Writes to the configured settings leave the running settings without these entries
            // until something copies them across.
            Assert.Null(GetConfigEntry(name, "!", "CRLPublicationURLs"));
            // A missing entry reads as null rather than throwing.
            Assert.Null(GetConfigEntry(name, string.Empty, "NoSuchEntry"));

            // Removing an entry.
            SetConfigEntry(name, string.Empty, "Security", null);
            // Writing null removes the entry, so reading it gives null again.
            Assert.Null(GetConfigEntry(name, string.Empty, "Security"));

            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(name))
            {
                // A plain object is not a value type the entry store accepts, so ArgumentException
                // is expected.
                Assert.Throws<ArgumentException>(() => s.Inner.Run(string.Empty, "Bad", new object()));
            }
        }

        [Fact]
        public void ServerControlReset_DiscardsTheConfiguredChanges()
        {
            string name = UniqueName("Reset CA");
            CreateAuthority(name);
            // The changed value is written to the configured settings only.
            SetConfigEntry(name, string.Empty, "ClockSkewMinutes", 25);
            Assert.Equal(25, GetConfigEntry(name, string.Empty, "ClockSkewMinutes"));

            using (var s = CertScriptScope<ServerControlTransaction>.Create(name))
            {
                s.Inner.Run(ServerControlAction.ResetConfiguredSettings);
            }

            // Reset copies the running value back over the configured one, so both read 10 again,
            // the value the new CA started with.
            Assert.Equal(10, GetConfigEntry(name, string.Empty, "ClockSkewMinutes"));
            Assert.Equal(10, GetConfigEntry(name, "!", "ClockSkewMinutes"));
        }

        [Fact]
        public void AuditFilter_IsSetInBothSettingsAndReadFromTheRunningOnes()
        {
            string name = UniqueName("Audit CA");
            CreateAuthority(name);
            // A new CA starts with an audit filter of 0.
            Assert.Equal(0, GetAuditFilter(name));

            using (var s = CertScriptScope<SetAuditFilterTransaction>.Create(name))
            {
                // Unlike SetConfigEntry, this writes the value to both the configured and the
                // running settings, and GetAuditFilter reads it back.
                s.Inner.Run(0x7f);
            }

            Assert.Equal(0x7f, GetAuditFilter(name));
            Assert.Equal(0x7f, GetConfigEntry(name, string.Empty, "AuditFilter"));
            Assert.Equal(0x7f, GetConfigEntry(name, "!", "AuditFilter"));
        }

        [Fact]
        public void CASecurity_SetsAddsAndRemovesAccessRules()
        {
            string name = UniqueName("Security CA");
            CreateAuthority(name);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // In SDDL, owner and group are Builtin Administrators, and the DACL holds one allow
            // entry for them. The test later reads that entry back as PkiServiceRights.Admin.
            var descriptor = new PkiServiceSecurity("O:BAG:BAD:(A;;0x1;;;BA)");

            using (var s = CertScriptScope<CASecurityTransaction>.Create(name))
            {
                // A new CA has no Security entry, so Get returns null. Setting the binary form
                // here gives the later rule changes a descriptor to work on.
                Assert.Null(s.Inner.Get());
                s.Inner.Set(descriptor.GetSecurityDescriptorBinaryForm());
            }

            using (var s = CertScriptScope<CASecurityTransaction>.Create(name))
            {
                // The added rule is merged into the stored descriptor, and the administrators'
                // entry stays in place.
                s.Inner.Set(new PkiServiceAccessRule(users, PkiServiceRights.Read | PkiServiceRights.Enroll, AccessControlType.Allow));
            }

            Assert.Equal(PkiServiceRights.Read | PkiServiceRights.Enroll, RightsOf(name, users));
            Assert.Equal(PkiServiceRights.Admin, RightsOf(name, admins));
            // Changing CA security writes the same descriptor to both the configured and the
            // running settings.
            Assert.Equal(GetConfigEntry(name, string.Empty, "Security"), GetConfigEntry(name, "!", "Security"));

            using (var s = CertScriptScope<CASecurityTransaction>.Create(name))
            {
                // Remove takes away only the rights named in the rule. Read | Enroll minus Enroll
                // leaves Read.
                s.Inner.Remove(new PkiServiceAccessRule(users, PkiServiceRights.Enroll, AccessControlType.Allow));
            }

            Assert.Equal(PkiServiceRights.Read, RightsOf(name, users));

            using (var s = CertScriptScope<CASecurityTransaction>.Create(name))
            {
                s.Inner.RemoveAll(new PkiServiceAccessRule(users, PkiServiceRights.Read, AccessControlType.Allow));
            }

            // After RemoveAll, no allow rights remain for users.
            Assert.Equal((PkiServiceRights)0, RightsOf(name, users));
        }

        [Fact]
        public void CASecurity_RefusesARuleWhenTheCAHasNoDescriptorYet()
        {
            string name = UniqueName("No SD CA");
            CreateAuthority(name);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            using (var s = CertScriptScope<CASecurityTransaction>.Create(name))
            {
                // Adding a rule needs an existing descriptor to merge into. A new CA has none, so
                // this throws.
                Assert.Throws<InvalidOperationException>(() => s.Inner.Set(new PkiServiceAccessRule(users, PkiServiceRights.Read, AccessControlType.Allow)));
            }
        }

        [Fact]
        public void GrantPrivilegesToRun_SetsTheRoleOfTheThread()
        {
            // The grants replace the thread's principal. Restoring the saved one in finally keeps
            // later tests on this thread unaffected.
            IPrincipal saved = Thread.CurrentPrincipal;
            try
            {
                GrantPrivilegesToRunTransaction.Admin();
                Assert.True(Thread.CurrentPrincipal.IsInRole("Admin"));

                GrantPrivilegesToRunTransaction.CertificateService();
                Assert.True(Thread.CurrentPrincipal.IsInRole("CertificateService"));
                // Granting CertificateService replaces the Admin role instead of adding to it.
                Assert.False(Thread.CurrentPrincipal.IsInRole("Admin"));
            }
            finally
            {
                Thread.CurrentPrincipal = saved;
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens. The first 8 make, for example, "Enum
        /// CA A 3f9c01ab".
        /// </summary>
        internal static string UniqueName(string prefix)
        {
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Creates a root CA named "CN=name, O=Test"; returns its encoded base name.
        /// </summary>
        internal static byte[] CreateAuthority(string name, int providerType = CryptProvider.PROV_RSA_AES, int hashAlgorithm = 0)
        {
            // Quoting the CN keeps characters such as '#' and commas inside the value instead of
            // letting them be parsed as syntax.
            var baseName = new X500DistinguishedName("CN=\"" + name + "\", O=Test");
            using (var s = CertScriptScope<NewAuthorityTransaction>.Create(name, true))
            {
                // A hash of 0 leaves the choice of hash to the transaction, as the provider tests
                // rely on.
                s.Inner.Run(new Name(baseName, false), null, AuthorityType.Root, null, new CspParameters(providerType), hashAlgorithm);
            }

            // The encoding of the name built here is returned, so callers can compare it byte for
            // byte with what GetAuthority returns.
            return baseName.RawData;
        }

        /// <summary>
        /// Returns the raw entry value, or null when it is absent. Callers cast it to the type they
        /// expect.
        /// </summary>
        internal static object GetConfigEntry(string ca, string nodePath, string entryName)
        {
            using (var s = CertScriptScope<GetConfigEntryTransaction>.Create(ca))
            {
                return s.Inner.Run(nodePath, entryName);
            }
        }

        private static void SetConfigEntry(string ca, string nodePath, string entryName, object value)
        {
            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca))
            {
                s.Inner.Run(nodePath, entryName, value);
            }
        }

        private static int GetAuditFilter(string ca)
        {
            using (var s = CertScriptScope<GetAuditFilterTransaction>.Create(ca))
            {
                return s.Inner.Run();
            }
        }

        private static byte[] GetRawName(string ca)
        {
            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                return s.Inner.Run();
            }
        }

        private static string[] EnumInstances()
        {
            using (var s = CertScriptScope<EnumInstanceTransaction>.Create())
            {
                return s.Inner.Run();
            }
        }

        /// <summary>
        /// Collects the rights of one SID from the CA's stored descriptor, read in its own
        /// transaction after any earlier change is disposed.
        /// </summary>
        private static PkiServiceRights RightsOf(string ca, SecurityIdentifier sid)
        {
            byte[] raw;
            using (var s = CertScriptScope<CASecurityTransaction>.Create(ca))
            {
                raw = s.Inner.Get();
            }

            // Only explicit rules count, not inherited ones, and only Allow rules for the SID.
            // Their rights are ORed together: a Read rule plus an Enroll rule gives Read | Enroll,
            // and no match gives 0.
            return new PkiServiceSecurity(raw)
                .GetAccessRules(true, false, typeof(SecurityIdentifier))
                .Cast<PkiServiceAccessRule>()
                .Where(r => r.IdentityReference.Equals(sid) && r.AccessControlType == AccessControlType.Allow)
                .Aggregate((PkiServiceRights)0, (rights, r) => rights | r.PkiServiceRights);
        }
    }

    /// <summary>
    /// Removing and restoring the CRL publication tasks acts on every CA in the store, so these
    /// tests run alone.
    /// </summary>
    [CollectionDefinition("CrlPublicationTasks", DisableParallelization = true)]
    public class CrlPublicationTasksCollection
    {
    }

    /// <summary>
    /// The collection turns off parallel runs with other collections, because removing and
    /// restoring tasks reaches every CA created by concurrent tests.
    /// </summary>
    [Collection("CrlPublicationTasks")]
    public class CrlPublicationTaskTests
    {
        /// <summary>
        /// A CA made here is a real one, so the test can follow its task through removal and
        /// restoration.
        /// </summary>
        [Fact]
        public void CrlPublicationTasks_AreRemovedAndRestoredWithTheirSchedules()
        {
            string name = LifecycleTests.UniqueName("Tasks CA");
            LifecycleTests.CreateAuthority(name);
            // The task name and schedule are read from the running settings before the tasks go
            // away.
            var task = (string)LifecycleTests.GetConfigEntry(name, "!", "CrlPublicationTask");
            var schedule = (string)LifecycleTests.GetConfigEntry(name, "!", "CrlPublicationSchedule");
            var scheduler = CrlPublicationTaskScheduler.Create();

            using (var s = CertScriptScope<RemoveCrlPublicationTasksTransaction>.Create())
            {
                // Without a CA name, this removes the publication tasks of every CA in the store.
                s.Inner.Run();
            }

            Assert.Null(scheduler.GetScheduleOrDefault(task));

            using (var s = CertScriptScope<RestoreCrlPublicationTasksTransaction>.Create())
            {
                // Restoration must recreate the task under its old name, as the lookups below
                // require.
                s.Inner.Run("/usr/local/bin/certutil2");
            }

            Schedule restored = scheduler.GetScheduleOrDefault(task);
            Assert.NotNull(restored);
            Assert.True(restored.Match(schedule));
            // The new CA's CRLPeriod is Weeks, and the restored task repeats every 7 days.
            Assert.Equal(TimeSpan.FromDays(7), restored.Interval);
        }
    }
}
