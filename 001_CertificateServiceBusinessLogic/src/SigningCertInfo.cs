using System;
#if !CORESERVICE
using System.EnterpriseServices;
#endif
using System.Runtime.InteropServices;
using CryptoPro.ComTypes;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Information about a certiifcate used in authority
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
	public class SigningCertInfo : ISigningCertInfo
	{
        /// <summary>
        /// management information
        /// </summary>
        public int CertVersionId { get; internal set; }
        /// <summary>
        /// management information
        /// </summary>
        public int CAVersion { get; internal set; }
        /// <summary>
        /// management information
        /// </summary>
        public string AccountName { get; internal set; }
        /// <summary>
        /// management information
        /// </summary>
        public AuthorityKeyUsage PrivateKeyAcquired { get; internal set; }

        /// <summary>
        /// management information
        /// </summary>
        public bool CRLSigning { get; internal set; }

        /// <summary>
        /// management information
        /// </summary>
        public bool CertificateSigning { get; internal set; }

        /// <summary>
        /// CSP provider name
        /// </summary>
        public string CspProvider { get; internal set; }
        /// <summary>
        /// CSP provider type
        /// </summary>
        public int CspProviderType { get; internal set; }
        /// <summary>
        /// CSP machine key set
        /// </summary>
        public bool CspMachineKeySet { get; internal set; }
        /// <summary>
        /// CSP hash algorithm OID
        /// </summary>
        public string CspHashAlgorithmOid { get; internal set; }
        /// <summary>
        /// CSP signing algorithm OID
        /// </summary>
        public string CspSigningAlgorithmOid { get; internal set; }

        /// <summary>
        /// Returns authority's (CA) certificate binary blob in DER format
        /// </summary>
        /// <returns>Binary data</returns>
        public byte[] GetRawCertificate()
        {
            return this.rawCertificate;
        }

        /// <summary>
        /// Sets authority's (CA) certificate in DER format
        /// </summary>
        internal void SetRawCertificate(byte[] binary)
        {
            this.rawCertificate = binary;
        }

        private byte[] rawCertificate;
	}
}
