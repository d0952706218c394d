namespace Security.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.ComTypes;
    using CryptoPro.Configuration;
    using Xunit;

    /// <summary>
    /// CA administrators, registration authorities and the licence gate, each
    /// transaction run through CertScriptScope&lt;T&gt;.Create on a CA made by NewAuthorityTransaction.
    /// </summary>
    public class PersonsTests
    {
        /// <summary>An account of this machine: the user running the tests.</summary>
        private static readonly string Me = Environment.UserName;

        /// <summary>The canonical form the sources store: "MACHINE\user".</summary>
        private static readonly string MeCanonical = Environment.MachineName + "\\" + Me;

        /// <summary>A second account of this machine (present on Windows and on Unix).</summary>
        private static readonly string Other = Environment.OSVersion.Platform == PlatformID.Unix ? "daemon" : "Administrator";

        [Fact]
        public void NewAuthPerson_StoresTheCanonicalAccountAndTheName()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван");

            using (var s = CertScriptScope<GetAuthPersonTransaction>.Create(ca))
            {
                AuthPerson person = s.Inner.Run().Single();
                Assert.Equal(MeCanonical, person.AccountName, true);
                Assert.Equal("Иванов Иван", person.Name.CommonName);
                Assert.Equal(0, person.PersonStatus);
            }
        }

        [Fact]
        public void NewAuthPerson_RefusesAnAccountUnknownToThisMachine()
        {
            string ca = NewAuthority();

            // The GUID suffix gives a name no account on the machine has, so resolving it fails
            // and IdentityNotMappedException comes out of AddPerson unwrapped.
            Assert.Throws<IdentityNotMappedException>(() => AddPerson(ca, "no-such-account-" + Guid.NewGuid().ToString("N"), "Ghost"));
        }

        [Fact]
        public void SetAuthPerson_MergesTheNameAndChangesTheAccount()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван", "Org");

            using (var s = CertScriptScope<SetAuthPersonTransaction>.Create(ca))
            {
                // The new DN is merged into the stored name rather than replacing it. CN changes,
                // L is added and O is kept from before, while the person moves from Me to Other,
                // as the checks below show.
                s.Inner.Run(Me, new X500DistinguishedName("CN=Петров Пётр, L=Москва").RawData, Other);
            }

            // Only the new account is left registered, and it is stored in canonical form.
            Assert.Equal(new[] { Environment.MachineName + "\\" + Other }, GetAuthorityPersons(ca), StringComparer.OrdinalIgnoreCase);
            using (var s = CertScriptScope<GetAuthPersonTransaction>.Create(ca))
            {
                // After the move, the person is looked up under Other, and single components are
                // fetched by their short names.
                Assert.Equal("Петров Пётр", s.Inner.GetNamePropertyOrListOfAvaibleComponents(Other, "CN"));
                Assert.Equal("Org", s.Inner.GetNamePropertyOrListOfAvaibleComponents(Other, "O"));
                Assert.Equal("Москва", s.Inner.GetNamePropertyOrListOfAvaibleComponents(Other, "L"));
            }
        }

        [Fact]
        public void RemoveAuthPerson_Unregisters()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван");

            using (var s = CertScriptScope<RemoveAuthPersonTransaction>.Create(ca))
            {
                s.Inner.Run(Me);
            }

            Assert.Empty(GetAuthorityPersons(ca));
        }

        [Fact]
        public void RemoveAuthPerson_IsRefusedWhileASigningCertificateNamesThePerson()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван");
            // Within one scope, a fresh SigningCert is attached to the person and also added to
            // the repository, so a signing certificate refers to the person when the removal below
            // runs.
            using (var s = CertScriptScope<GetAuthPersonTransaction>.Create(ca))
            {
                var signingCert = new SigningCert();
                s.Inner.Run().Single().SigningCerts.Add(signingCert);
                s.Inner.Current.Repository.AddToSigningCerts(signingCert);
            }

            using (var s = CertScriptScope<RemoveAuthPersonTransaction>.Create(ca))
            {
                // Removal throws InvalidOperationException, and the next assertion checks that the
                // person is still registered.
                Assert.Throws<InvalidOperationException>(() => s.Inner.Run(Me));
            }

            Assert.Single(GetAuthorityPersons(ca));
        }

        [Fact]
        public void GetAuthPerson_ListsTheNameComponentsOrGivesOne()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван", "Org");

            using (var s = CertScriptScope<GetAuthPersonTransaction>.Create(ca))
            {
                // With a null component, the call returns the names of the components present,
                // joined by newlines, in the order AddPerson set them: O first, then CN.
                Assert.Equal("O" + Environment.NewLine + "CN", s.Inner.GetNamePropertyOrListOfAvaibleComponents(Me, null));
                Assert.Equal("Org", s.Inner.GetNamePropertyOrListOfAvaibleComponents(Me, "2.5.4.10"));
            }
        }

        [Fact]
        public void GetAuthorityPersons_ListsOnlyThisAuthoritysAccounts()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван");
            AddPerson(ca, Other, "Сидоров Сидор");
            // The same account is added to a second CA, to show that the listing covers only the
            // CA that was asked.
            AddPerson(NewAuthority(), Me, "Другой");

            // The ordering puts MeCanonical first, so the comparison does not depend on the order
            // in which the transaction returns accounts.
            Assert.Equal(new[] { MeCanonical, Environment.MachineName + "\\" + Other }, GetAuthorityPersons(ca).OrderBy(a => a == MeCanonical ? 0 : 1), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void GetPersonInfo_GivesTheAccountTheFirstCommonNameAndTheStatus()
        {
            string ca = NewAuthority();
            // The newline puts a second line into the common name, and FullName is expected to
            // give only the part before it, "Иванов Иван".
            AddPerson(ca, Me, "Иванов Иван\nОтдел");

            IPersonInfo info = GetPersonInfo(ca, Me);

            Assert.Equal(MeCanonical, info.AccountName, true);
            Assert.Equal("Иванов Иван", info.FullName);
            Assert.Equal("Администратор ЦС", info.Description);
            Assert.Equal(0, (int)info.PersonStatus);
        }

        [Fact]
        public void ControlPerson_SetOnHoldThenActivate()
        {
            string ca = NewAuthority();
            AddPerson(ca, Me, "Иванов Иван");

            // A null personName is passed because the status controls do not use a name. SetOnHold
            // gives status 1, and Activate brings it back to 0.
            ControlPerson(ca, Me, null, PersonControls.SetOnHold);
            Assert.Equal(1, (int)GetPersonInfo(ca, Me).PersonStatus);

            ControlPerson(ca, Me, null, PersonControls.Activate);
            Assert.Equal(0, (int)GetPersonInfo(ca, Me).PersonStatus);
        }

        [Fact]
        public void ControlPerson_AddThenRemove()
        {
            string ca = NewAuthority();

            // Unlike NewAuthPersonTransaction, which takes a Name, the AddAuthPerson control takes
            // the person's name as a plain string.
            ControlPerson(ca, Me, "Иванов Иван", PersonControls.AddAuthPerson);
            Assert.Equal("Иванов Иван", GetPersonInfo(ca, Me).FullName);

            ControlPerson(ca, Me, null, PersonControls.RemoveAuthPerson);
            Assert.Empty(GetAuthorityPersons(ca));
        }

        [Fact]
        public void NewRegAuthority_AppendsItsCdpAndAiaUrlsToTheConfiguration()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один", @"C:\CDP\", @"C:\AIA\");

            // The configured tree ("") and the running one ("!").
            foreach (string tree in new[] { string.Empty, "!" })
            {
                // Each tree ends up with exactly the RA's URL, built from its folder plus the file
                // template shown, because the new CA had no entries of its own.
                Assert.Equal(new[] { @"6:C:\CDP\%17%9.crl" }, LifecycleTests.GetConfigEntry(ca, tree, "CRLPublicationURLs") as string[]);
                Assert.Equal(new[] { @"2:C:\AIA\%17.crt" }, LifecycleTests.GetConfigEntry(ca, tree, "CACertPublicationURLs") as string[]);
            }
        }

        [Fact]
        public void SetRegAuthority_MergesTheNameAndChangesTheAccount()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");

            using (var s = CertScriptScope<SetRegAuthorityTransaction>.Create(ca))
            {
                // The RA is found by common name even though the case differs ("цр один" against
                // "ЦР Один"). The new DN adds O and replaces CN, and the account moves to Other.
                s.Inner.Run("цр один", new X500DistinguishedName("O=Org, CN=ЦР Два").RawData, Other);
            }

            // Each entry maps an account to a pair: the RA's user count and the raw encoding of
            // its name.
            var ra = GetRegAuthorities(ca).Single();
            Assert.Equal(Environment.MachineName + "\\" + Other, ra.Key, true);
            var name = new Name(new X500DistinguishedName(ra.Value.Value), false);
            Assert.Equal("ЦР Два", name.CommonName);
            Assert.Equal("Org", name["O"]);
        }

        [Fact]
        public void RemoveRegAuthority_Unregisters()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");

            using (var s = CertScriptScope<RemoveRegAuthorityTransaction>.Create(ca))
            {
                // The RA is removed by its common name, not by its account.
                s.Inner.Run("ЦР Один");
            }

            Assert.Empty(GetRegAuthorities(ca));
        }

        [Fact]
        public void GetRegAuthority_GivesTheAccountTheUserCountAndTheName()
        {
            string ca = NewAuthority();
            // AddRegAuthority returns the raw name it built, so the stored name can be compared
            // with it byte for byte.
            byte[] rawName = AddRegAuthority(ca, Me, "ЦР Один");

            var ra = GetRegAuthorities(ca).Single();

            Assert.Equal(MeCanonical, ra.Key, true);
            // A new RA starts with a user count of zero.
            Assert.Equal(0, ra.Value.Key);
            Assert.Equal(rawName, ra.Value.Value);
        }

        [Fact]
        public void UpdateRegInfo_SavesADecrease()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");
            try
            {
                // With isIncreased false, the call returns true and stores the count as given,
                // here 3, even though 3 is above the earlier 0.
                Assert.True(UpdateRegInfo(ca, 3, false));
                Assert.Equal(3, GetRegAuthorities(ca).Single().Value.Key);
            }
            finally
            {
                // The count is reset to zero whether or not the assertions pass.
                UpdateRegInfo(ca, 0, false);
            }
        }

        [Fact]
        public void UpdateRegInfo_RefusesAndLogsAnIncreasePastTheLicensedTotal()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");
            // The queue is emptied first, so only events raised by the call below are searched.
            RecordingTraceListener.Clear();

            // With isIncreased true, a count of 1 is refused. The stored count stays 0, and an
            // Error event with id 170 is recorded.
            Assert.False(UpdateRegInfo(ca, 1, true));

            Assert.Equal(0, GetRegAuthorities(ca).Single().Value.Key);
            Assert.Contains(RecordingTraceListener.Events, e => e.Id == 170 && e.Type == TraceEventType.Error);
        }

        [Fact]
        public void NewCASerial_IsRefusedAndNothingIsStored()
        {
            // A GUID makes the serial unique, so no earlier entry in the licence list can match
            // it.
            string serial = "CA-" + Guid.NewGuid().ToString("N");

            Assert.Throws<ArgumentException>(() => NewCASerialTransaction.Run(serial, "ООО Тест"));

            // After the refusal, PkiServiceState's licence list has no entry with that serial.
            Assert.DoesNotContain(new PkiServiceState().CALicenseList, pair => pair.Serial == serial);
        }

        [Fact]
        public void CALicenseCheck_PassesWithNoRaUsers()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");

            using (var s = CertScriptScope<GetRegAuthorityTransaction>.Create(ca))
            {
                // With the RA's user count at zero, the licence check passes. The next test fails
                // it by setting the count to 2.
                Assert.True(CALicense.Check(s.Inner.Current.Repository));
            }
        }

        [Fact]
        public void CALicenseCheck_IsRefusedWithRaUsers()
        {
            string ca = NewAuthority();
            AddRegAuthority(ca, Me, "ЦР Один");
            try
            {
                UpdateRegInfo(ca, 2, false);

                using (var s = CertScriptScope<GetRegAuthorityTransaction>.Create(ca))
                {
                    Assert.False(CALicense.Check(s.Inner.Current.Repository));
                }
            }
            finally
            {
                UpdateRegInfo(ca, 0, false);
            }
        }

        private static string NewAuthority()
        {
            // A unique name keeps each test's CA apart from those made by other tests.
            string ca = LifecycleTests.UniqueName("Persons CA");
            LifecycleTests.CreateAuthority(ca);
            return ca;
        }

        private static void AddPerson(string ca, string account, string commonName, string organization = null)
        {
            var name = new Name(false);
            // O is set before CN, so the name lists its components in that order, which
            // GetAuthPerson_ListsTheNameComponentsOrGivesOne relies on.
            if (organization != null)
            {
                name["O"] = organization;
            }

            name["CN"] = commonName;
            using (var s = CertScriptScope<NewAuthPersonTransaction>.Create(ca))
            {
                s.Inner.Run(account, name);
            }
        }

        private static byte[] AddRegAuthority(string ca, string account, string commonName, string cdpFolder = null, string aiaFolder = null)
        {
            var name = new Name(false);
            name["CN"] = commonName;
            using (var s = CertScriptScope<NewRegAuthorityTransaction>.Create(ca))
            {
                s.Inner.Run(account, name, cdpFolder, aiaFolder);
            }

            // The raw encoding of the name the RA was created with is returned.
            return name.RawName;
        }

        private static string[] GetAuthorityPersons(string ca)
        {
            using (var s = CertScriptScope<GetAuthorityPersonsTransaction>.Create(ca))
            {
                // The result is returned from inside the using block, so it is taken before the
                // scope is disposed.
                return s.Inner.Run();
            }
        }

        private static IPersonInfo GetPersonInfo(string ca, string account)
        {
            using (var s = CertScriptScope<GetPersonInfoTransaction>.Create(ca))
            {
                return s.Inner.Run(account);
            }
        }

        private static void ControlPerson(string ca, string account, string personName, PersonControls controls)
        {
            using (var s = CertScriptScope<ControlPersonTransaction>.Create(ca))
            {
                s.Inner.Run(account, personName, controls);
            }
        }

        /// <summary>
        /// ToArray runs the query while the scope is still open, so enumeration has finished before
        /// disposal.
        /// </summary>
        private static System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<int, byte[]>>[] GetRegAuthorities(string ca)
        {
            using (var s = CertScriptScope<GetRegAuthorityTransaction>.Create(ca))
            {
                return s.Inner.Run().ToArray();
            }
        }

        /// <summary>The count is updated for the RA of the thread's account, as the RA's call would.</summary>
        private static bool UpdateRegInfo(string ca, int count, bool isIncreased)
        {
            GrantPrivilegesToRunTransaction.Admin();
            using (var s = CertScriptScope<UpdateRegInfoTransaction>.Create(ca))
            {
                return s.Inner.Run(count, isIncreased);
            }
        }
    }

    /// <summary>
    /// Keeps the events written to the TraceSource it is configured for (App.config:
    /// system.diagnostics, source "PkiService.Eventing").
    /// </summary>
    public class RecordingTraceListener : TraceListener
    {
        /// <summary>
        /// The queue is static and shared by every instance of the listener. Being concurrent, it
        /// takes writes from any tracing thread while a test reads it.
        /// </summary>
        private static readonly ConcurrentQueue<TraceEventRecord> Recorded = new ConcurrentQueue<TraceEventRecord>();

        public static TraceEventRecord[] Events
        {
            // Each read returns a snapshot copy, so events enqueued later do not change an array a
            // test already holds.
            get { return Recorded.ToArray(); }
        }

        public static void Clear()
        {
            TraceEventRecord ignored;
            // The queue is drained one item at a time until TryDequeue finds it empty.
            while (Recorded.TryDequeue(out ignored))
            {
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // When args is null, the format string itself is recorded as the message. Otherwise
            // the args are formatted into it.
            Recorded.Enqueue(new TraceEventRecord(eventType, id, args == null ? format : string.Format(format, args)));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            Recorded.Enqueue(new TraceEventRecord(eventType, id, message));
        }

        /// <summary>
        /// Plain Write and WriteLine text is dropped, so only TraceEvent calls are recorded.
        /// </summary>
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }
    }

    /// <summary>
    /// One recorded event: its type, its id and its message, set once in the constructor.
    /// </summary>
    public class TraceEventRecord
    {
        public TraceEventRecord(TraceEventType type, int id, string message)
        {
            this.Type = type;
            this.Id = id;
            this.Message = message;
        }

        public TraceEventType Type { get; private set; }

        public int Id { get; private set; }

        public string Message { get; private set; }
    }
}
