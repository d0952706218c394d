using System;

namespace CertificateService.BusinessLogic.DbServices
{
    /// <summary>
    /// An argument of a database operation is wrong: an unknown certificate, a reason or a time
    /// the operation does not accept (RevokeCertificateTransaction).
    /// </summary>
    [Serializable]
    public class InvalidArgumentException : ArgumentException
    {
        public InvalidArgumentException(string message)
            : base(message)
        {
        }
    }
}
