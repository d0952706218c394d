/*
 * Checks the first calls the service host makes: a ping, and two seeding scripts whose results are
 * then read back through an EnumInstanceTransaction repository. Each script runs and disposes its
 * own scope before the reading scope opens.
 */
namespace Security.Tests
{
    using System.Linq;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using Xunit;

    /// <summary>
    /// The service host's first calls: the ping and the two scripts that seed the lookup tables.
    /// </summary>
    public class SeedingTests
    {
        [Fact]
        public void Ping_Returns()
        {
            // The test passes as long as Run returns without throwing.
            PingTransaction.Run();
        }

        [Fact]
        public void SeedingScripts_StoreTheReasonsAndDispositions()
        {
            using (var s = CertScriptScope<SetRevocationReasonTransaction>.Create())
            {
                s.Inner.Run();
            }

            using (var s = CertScriptScope<SetReqDesposionTransaction>.Create())
            {
                s.Inner.Run();
            }

            using (var s = CertScriptScope<EnumInstanceTransaction>.Create())
            {
                var repository = s.Inner.Current.Repository;
                // These are spot checks. Key compromise must appear among the reasons with a name,
                // and exactly one Issued disposition must exist with both names set. Single also
                // fails if seeding stored that disposition twice.
                Assert.Contains(repository.RevReasons.ToList(), r => r.Reason == (int)RevocationReason.ACMRC_KeyCompromise && !string.IsNullOrEmpty(r.Name));
                var issued = repository.ReqDispositions.ToList().Single(d => d.Disposition == (int)DBDispositionId.Issued);
                Assert.False(string.IsNullOrEmpty(issued.Name));
                Assert.False(string.IsNullOrEmpty(issued.ReqName));
            }
        }
    }
}
