/*
 * The CA certificate facts a CRL needs: validity bounds for its times, subject for its issuer
 * name.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.CrlIssuer
{
    public interface ICACertificateInfo
    {
        DateTimeOffset NotAfter { get; }
        DateTimeOffset NotBefore { get; }
        X500DistinguishedName Subject { get; }
        string SubjectKeyIdentifier { get; }
    }
}
