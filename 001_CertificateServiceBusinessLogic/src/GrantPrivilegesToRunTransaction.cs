/*
 * Sets the current thread's principal to a GenericPrincipal over the process's Windows identity
 * holding exactly one role, "Admin" or "CertificateService". Role checks such as the Officer flag
 * set while issuing read this principal. When GetCurrent returns null, the principal is left
 * unchanged.
 */
namespace CertificateService.BusinessLogic
{
    using System.Security.Principal;
    using System.Threading;

    public static class GrantPrivilegesToRunTransaction
    {
        public static void Admin()
        {
            var currentIdentity = WindowsIdentity.GetCurrent();
            if (currentIdentity != null)
            {
                var principal = new GenericPrincipal(currentIdentity, new[] { "Admin" });
                Thread.CurrentPrincipal = principal;
            }
        }

        public static void CertificateService()
        {
            var currentIdentity = WindowsIdentity.GetCurrent();
            if (currentIdentity != null)
            {
                var principal = new GenericPrincipal(currentIdentity, new[] { "CertificateService" });
                Thread.CurrentPrincipal = principal;
            }
        }
    }
}
