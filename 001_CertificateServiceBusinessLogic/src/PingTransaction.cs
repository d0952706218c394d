/*
 * Run has an empty body and returns at once, so a call only confirms that it can be invoked.
 */
using System.Diagnostics.Contracts;

namespace CertificateService.BusinessLogic
{
    public static class PingTransaction
    {
        public static void Run()
        {
        }
    }
}
