/*
 * Exposes two constant tag strings, the second nested inside an inner static class.
 */
namespace CertificateService.BusinessLogic
{
    public static class CAPolicy
    {
        public const string Tag = "CAPolicy";

        public static class Extensions
        {
            public const string Tag = "Extensions";
        }
    }
}
