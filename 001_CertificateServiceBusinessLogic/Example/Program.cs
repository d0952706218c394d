namespace Example
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;

    /// <summary>
    /// Does the service host's part: creates the CA instance named on the command line and shows what it holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe <CA name>");
                return 2;
            }

            string ca = args[0];
            using (var s = CertScriptScope<NewAuthorityTransaction>.Create(ca, true))
            {
                var baseName = new X500DistinguishedName("CN=\"" + ca + "\"");
                s.Inner.Run(new Name(baseName, false), null, AuthorityType.Root, null, new CspParameters(24), 0);
            }

            using (var s = CertScriptScope<GetAuthorityTransaction>.Create(ca))
            {
                Console.WriteLine("CA name: " + new X500DistinguishedName(s.Inner.Run()).Name);
            }

            using (var s = CertScriptScope<GetConfigEntryTransaction>.Create(ca))
            {
                foreach (string entry in new[] { "CAType", "CRLPeriod", "CrlPublicationTask" })
                {
                    Console.WriteLine(entry + ": " + s.Inner.Run(string.Empty, entry));
                }

                Console.WriteLine(@"CSP\Provider: " + s.Inner.Run("CSP", "Provider"));
            }

            return 0;
        }
    }
}
