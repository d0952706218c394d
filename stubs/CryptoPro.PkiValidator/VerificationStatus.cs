// Stand-in for the outside library CryptoPro.PkiValidator (not available here): the outcome of a chain verification.
namespace CryptoPro.PkiValidator
{
    /// <summary>
    /// StatusCode is 0 when the chain verified, otherwise the CERT_E_* / CRYPT_E_* HRESULT of the
    /// first fault found.
    /// </summary>
    public class VerificationStatus
    {
        internal VerificationStatus(int statusCode, string message)
        {
            this.StatusCode = statusCode;
            this.Message = message;
        }

        public int StatusCode { get; private set; }

        public string Message { get; private set; }
    }
}
