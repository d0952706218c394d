/*
 * Drives one CA instance end to end from the command line, each step in its own CertScriptScope
 * that is opened and disposed in turn. It creates a root authority, adds the current user as its
 * administrator and points CRL publication at the request's folder. Then it makes an RSA key and a
 * self-signed CA certificate, imports them and loads the key. With the PKI policy set, it submits
 * the PKCS#10 request, writes the issued certificate beside it, revokes it, checks its status and
 * publishes CRLs into that folder. The CA name ties every transaction to the same instance, so the
 * steps must run in this order.
 */
namespace Example
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using CertificateService.BusinessEntities;
    using CertificateService.BusinessLogic;
    using CryptoPro.CertEncode;
    using CryptoPro.ComTypes;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Extension;

    /// <summary>
    /// Does the service host's part: creates a CA instance, makes and loads its key and certificate, issues a
    /// certificate for a PKCS#10 request file, revokes it and publishes a CRL.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The CSP that holds the CA key container made below.
        /// </summary>
        private const string Provider = "Microsoft Enhanced RSA and AES Cryptographic Provider";

        /// <summary>
        /// Returns 2 for too few arguments, 1 when the request yields no certificate, 0 when the
        /// whole run completes.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <CA name> <PKCS#10 request file>");
                return 2;
            }

            string ca = args[0];
            // Made absolute so its directory can serve as the single output folder for ca.cer, the
            // issued certificate and the CRL files.
            string requestFile = Path.GetFullPath(args[1]);
            string folder = Path.GetDirectoryName(requestFile);
            GrantPrivilegesToRunTransaction.Admin();

            // The CA instance, its administrator and its publication target.
            var baseName = new X500DistinguishedName("CN=\"" + ca + "\"");
            // Only this first scope passes true; every later scope is opened with the CA name
            // alone.
            using (var s = CertScriptScope<NewAuthorityTransaction>.Create(ca, true))
            {
                s.Inner.Run(new Name(baseName, false), null, AuthorityType.Root, null, new CspParameters(CryptProvider.PROV_RSA_AES), 0);
            }

            using (var s = CertScriptScope<NewAuthPersonTransaction>.Create(ca))
            {
                // The administrator's distinguished name holds just a CN, taken from the current
                // user name.
                var person = new Name(false);
                person["CN"] = Environment.UserName;
                s.Inner.Run(Environment.UserName, person);
            }

            using (var s = CertScriptScope<SetConfigEntryTransaction>.Create(ca))
            {
                // The URL points into the request's folder, which is why the final loop can find
                // the CRLs there with *.crl.
                s.Inner.Run(string.Empty, "CRLPublicationURLs", new[] { "1:file://" + folder + "/%3%8%9.crl" });
            }

            using (var s = CertScriptScope<ServerControlTransaction>.Create(ca))
            {
                s.Inner.Run(ServerControlAction.ApplyConfiguredSettings);
            }

            // The administrator's tool: a key in a CSP container, the self-signed CA certificate, import and load.
            var container = new CspParameters(CryptProvider.PROV_RSA_AES, Provider, "example-" + Guid.NewGuid().ToString("N")) { Flags = CspProviderFlags.UseMachineKeyStore };
            // The key is made in the container first; the certificate is then built over its
            // public half.
            X509Certificate2 caCertificate = MakeCACertificate(container, baseName);
            // The generated certificate carries no private key, so it is linked to the container
            // before import.
            PkiObjectContainer.SetCertificatePrivateKey(caCertificate, container);
            using (var s = CertScriptScope<ImportAuthorityCertificateTransaction>.Create(ca))
            {
                s.Inner.Run(Environment.UserName, new SstCertificate(caCertificate).Encode());
            }

            using (var s = CertScriptScope<AcquirePrivateKeyTransaction>.Create(ca))
            {
                // Loads key 0 for signing both certificates and CRLs, as the CA certificate's key
                // usage allows.
                s.Inner.Run(0, null, AuthorityKeyUsage.CertificateSigning | AuthorityKeyUsage.CrlSigning);
            }

            using (var s = CertScriptScope<GetSigningCertInfoTransaction>.Create(ca))
            {
                ISigningCertInfo info = s.Inner.Run(0);
                Console.WriteLine("Signing certificate 0: {0}, {1}, signs certificates {2}, CRLs {3}", info.CspSigningAlgorithmOid, info.CspProvider, info.CertificateSigning, info.CRLSigning);
            }

            // Written next to the request, with the issued certificate and CRLs, so all outputs
            // can be checked together.
            File.WriteAllBytes(Path.Combine(folder, "ca.cer"), caCertificate.RawData);

            // The PKI policy and the request.
            using (var s = CertScriptScope<PolicyTransaction>.Create(ca))
            {
                // Policy.xml is read from the program's own directory, not from the request's
                // folder.
                s.Inner.Set(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Policy.xml")));
            }

            byte[] request = File.ReadAllBytes(requestFile);
            byte[] subject = new Pkcs10CertificationRequest(request).GetCertificationRequestInfo().Subject.GetDerEncoded();
            var profile = new ProfileAttributes(new DistinguishedNameDecoder(new X500DistinguishedName(subject)));
            // Two attributes separated by a newline: the certificate template and the requester
            // profile as base64.
            string attributes = "CertificateTemplate:User\nCpRaRequesterProfile:" + Convert.ToBase64String(ProfileEncoding.Binary.Encode(profile));
            CertRequestTransaction tx;
            // tx is kept past the scope so its disposition and encoded certificate can be read
            // afterwards.
            using (CertScriptScope<CertRequestTransaction>.Create(ca))
            {
                tx = IssuingCertScript<CertRequestTransaction>.Create(ca, false, false);
                tx.SubmitRequest(request, 0, attributes);
            }

            Console.WriteLine("Request: {0} ({1})", tx.RegDisposition, tx.DispositionMessage);
            if (tx.EncodedCert == null)
            {
                return 1;
            }

            var issued = new X509Certificate2(tx.EncodedCert);
            // The certificate goes beside the request under the same name: for req.p10 it becomes
            // req.cer.
            string certificateFile = Path.ChangeExtension(requestFile, ".cer");
            File.WriteAllBytes(certificateFile, tx.EncodedCert);
            Console.WriteLine("Issued {0} to {1}: {2}", issued.SerialNumber, issued.Subject, certificateFile);

            // Revocation, status and the CRL.
            using (var s = CertScriptScope<RevokeCertificateTransaction>.Create(ca))
            {
                // X509Certificate2.SerialNumber gives the serial as a big-endian hex string.
                s.Inner.RevokeCertificate(issued.SerialNumber, RevocationReason.ACMRC_KeyCompromise, null);
            }

            using (var s = CertScriptScope<IsValidCertificateTransaction>.Create(ca))
            {
                Console.WriteLine("Status: {0}, reason {1}", s.Inner.Run(issued.SerialNumber), s.Inner.RevReason);
            }

            using (var s = CertScriptScope<PublishCrlsTransaction>.Create(ca))
            {
                s.Inner.Run(true, false, false, null, null);
            }

            // Lists every .crl file in the folder, older ones included.
            foreach (string crl in Directory.GetFiles(folder, "*.crl"))
            {
                Console.WriteLine("CRL: " + crl);
            }

            return 0;
        }

        /// <summary>
        /// A new RSA key in the container and the CA certificate for it: v3, self-signed, CA, keyCertSign and
        /// cRLSign, CA version 0.
        /// </summary>
        private static X509Certificate2 MakeCACertificate(CspParameters container, X500DistinguishedName name)
        {
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair;
            // PersistKeyInCsp keeps the key in the container after the provider is disposed, so
            // the CA can load it later.
            using (var rsa = new RSACryptoServiceProvider(2048, container) { PersistKeyInCsp = true })
            {
                keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
            }

            X509Name subject = X509Name.GetInstance(Asn1Object.FromByteArray(name.RawData));
            var generator = new X509V3CertificateGenerator();
            // The current UTC tick count gives a positive serial that differs from run to run.
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            // Backdated ten minutes so that a clock running slightly behind still sees the
            // certificate as valid.
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-10));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
            // Key identifier computed from the public key; it identifies the CA key in what the CA
            // signs.
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(keyPair.Public));
            // CA version 0, under the same OID CrlProductionLine uses for the CA version
            // extension.
            generator.AddExtension(X509CAVersionExtension.CAVersionOid, false, new DerInteger(0));
            // Re-reading the encoding gives a certificate without private key, hence the container
            // link made by the caller.
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private)).GetEncoded());
        }
    }
}
