using System;

namespace CertificateService.BusinessLogic.DbServices
{
    /// <summary>
    /// The stored data does not allow the operation, for example the state of a certificate
    /// (RevokeCertificateTransaction).
    /// </summary>
    [Serializable]
    public class InvalidDataException : InvalidOperationException
    {
        public InvalidDataException(string message)
            : base(message)
        {
        }
    }
}
