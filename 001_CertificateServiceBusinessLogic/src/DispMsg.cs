/*
 * Provides fixed English disposition message strings for request and certificate outcomes, such as
 * issued, denied, pending and revoked, as compile-time constants.
 */
namespace CertificateService.BusinessLogic
{
    public static class DispMsg
    {
        public const string Error = "request failed";
        public const string Denied = "request denied";
        public const string Issued = "certificate issued";
        public const string UnderSubmission = "request pending";
        public const string Revoked = "certificate revoked";
        public const string Foreign = "foreign certificate";
        public const string CaCert = "authority certificate";
        public const string Approved = "request approved";
        public const string Incomplete = "request incomplete";
    }
}
