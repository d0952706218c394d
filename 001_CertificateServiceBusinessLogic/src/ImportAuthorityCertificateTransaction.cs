/*
 * Imports a certificate for the current certification authority, ties it to an authority person's
 * signing record, checks it against CA rules, saves, installs it into a local machine store and
 * writes copies to configured file paths. The public Run overloads fill in defaults and resolve
 * the authority person before reaching the last overload. The defaults are the current Windows
 * account and certificate plus CRL signing usage. That overload tries three readers in order:
 * completing a pending renewal request, a certificate already installed in the local machine
 * personal store, and a serialized store blob carrying CSP parameters. All paths share the
 * repository, authority and settings held in Current, and all checks run before the transaction is
 * saved.
 */
using System;
using System.Data.Objects;
using System.Linq;
using System.Text;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;

using CryptoPro.ComTypes;
using CryptoPro.Configuration;
using CryptoPro.Native;

using CertificateService.BusinessEntities;
using CertificateService.BusinessLogic.Properties;

using CryptoPro.CertEncode;

namespace CertificateService.BusinessLogic
{
    using C = CryptoPro.Native.Guard;

    [CLSCompliant(false)]
    public class ImportAuthorityCertificateTransaction : CertScript
    {
        /// <summary>
        /// Uses the name of the Windows identity the process runs under as the account of the
        /// authority person.
        /// </summary>
        public int Run(byte[] rawCertificate)
        {
            return this.Run(
                System.Security.Principal.WindowsIdentity.
                    GetCurrent().
                    Name, 
                rawCertificate);
        }

        /// <summary>
        /// Defaults the usage to certificate signing plus CRL signing, the same default as the
        /// AuthPerson overload.
        /// </summary>
        public int Run(string account, byte[] rawCertificate)
        {
            return this.Run(
                account, 
                rawCertificate, 
                AuthorityKeyUsage.CertificateSigning | AuthorityKeyUsage.CrlSigning);
        }

        public int Run(
            string                  account, 
            byte[]                  rawCertificate, 
            AuthorityKeyUsage       usage)
        { 
            // Rejects null or empty input before the repository lookup, so a bad argument is
            // reported without depending on the account being registered.
            C.IsNotNullOrEmpty(rawCertificate, "rawCertificate");

            CertificateServiceRepository repository = this.Current.Repository;

            Authority authority = this.Current.Authority;
            string authorityName = this.Current.AuthorityName;
            // Resolves the authority person registered under this account for the current
            // authority and its name.
            AuthPerson authPerson = 
                repository.GetAuthPerson(authority.AuthorityId, 
                    authorityName, 
                    account);

            return this.Run(authPerson, rawCertificate, usage);
        }

        public int Run(
            Guid                    authPersonId, 
            byte[]                  rawCertificate, 
            AuthorityKeyUsage       usage)
        {
            // Single throws when no authority person, or more than one, has this id.
            AuthPerson authPerson = Current.Repository.AuthPersons.Single(
                x => x.AuthPersonId == authPersonId);

            return this.Run(authPerson, rawCertificate, usage);
        }

        public int Run(
            AuthPerson  ap, 
            byte[]      rawCertificate)
        {
            return this.Run(
                ap, 
                rawCertificate, 
                AuthorityKeyUsage.CertificateSigning | AuthorityKeyUsage.CrlSigning);
        }

        public int Run(
            AuthPerson              ap,
            byte[]                  rawCertificate,
            AuthorityKeyUsage       usage)
        {
            C.IsNotNull(ap, "ap");
            C.IsNotNull(rawCertificate, "rawCertificate");

            InstanceCSPSettings cspSettings = Current.Settings.CSP;

            SigningCert signingCert = null;
            // The readers run in this order and stop at the first success. The pending request
            // reader returns false when the bytes are not a certificate or no request is pending,
            // but throws when a request is pending and the keys differ, so a mismatch never falls
            // through to the other two readers.
            if (!TryImportAsPendingRequest(rawCertificate, ap, ref signingCert) &&
                !TryImportAsSeparated(rawCertificate, ap, cspSettings, ref signingCert) &&
                !TryImportAsSst(rawCertificate, ap, cspSettings, ref signingCert))
            {
                // Reached only when all three readers return false; the message lists the accepted
                // formats.
                var message = new StringBuilder();
                message.Append("Не удалось импортировать сертификат. ");
                message.Append("Поддерживаются только типы X.509 ");
                message.Append("DER (.cer), PKCS#7 (.p7b) и ");
                message.Append("Microsoft Serialized Certificate Store (.sst)");
                throw new ArgumentException(message.ToString());
            }

            // Set after the reader, so the usage a renewal placeholder was registered with is
            // overwritten by the usage passed in.
            signingCert.KeyUsage = usage;

            SstCertificate sst = signingCert.SstCertificate;
            X509Certificate2 cert = sst.X509Certificate;
            // Extensions such as basic constraints exist only from version 3, so older
            // certificates are refused before the extension checks.
            if (cert.Version < 3)
            {
                throw new CryptographicException(
                    "Сертификаты версий V1 и V2 не принимаются");
            }

            // This instance setting decides whether the certificate must be self-issued and which
            // machine store receives it.
            bool isRootCa = Current.Settings.IsRoot;

            VerifyCertificateConstraints(cert, isRootCa);
            VerifyCertificateSubjectName(cert);
            VerifyCertificateCaVersion(cert, signingCert.CertVersionId);

            // Saved only after every check has passed; installation and publication come
            // afterwards, so a failure there happens with the signing record already stored.
            Current.Transaction.Save();

            InstallCaCertificate(cert.RawData, isRootCa);

            PublishCaCertificate(
                Current,
                signingCert.CertVersionId,
                cert.RawData,
                Current.Settings.CACertPublicationURLs);

            // The returned id is the same value used for URL substitution during publication.
            return signingCert.CertVersionId;
        }

        /// <summary>
        /// Skips the check when the CA version extension is absent; otherwise the certificate index
        /// read from it must equal the version id given to the record, so a certificate issued for
        /// another index is rejected.
        /// </summary>
        private static void VerifyCertificateCaVersion(
            X509Certificate2    cert,
            int                 certVersionId)
        {
            var extension = cert.Extensions[
                "1.3.6.1.4.1.311.21.1"];

            if (extension == null)
            {
                return;
            }

            var caVersion = new X509CAVersionExtension(extension, extension.Critical);

            var certRevision = new CertRevision(caVersion.CAVersion);

            if (certRevision.CertificateIndex != certVersionId)
            {
                throw new ArgumentException("Индекс сертификата в расширении \"Версия ЦС\" не совпадает с индексом сертификата ЦС");
            }
        }

        /// <summary>
        /// Requires CSP parameters carrying both a provider name and a key container name; null
        /// parameters, an empty provider and an empty container each raise their own
        /// ArgumentException.
        /// </summary>
        private static void VerifyCspParameters(CspParameters cspParameters)
        {
            if (cspParameters == null)
            {
                throw new ArgumentException(
                    "Сертификат в SST не содержит параметров CSP");
            }

            if (string.IsNullOrEmpty(cspParameters.ProviderName))
            {
                throw new ArgumentException(
                    "Сертификат в SST не содержит имени CSP");
            }

            if (string.IsNullOrEmpty(cspParameters.KeyContainerName))
            {
                throw new ArgumentException(
                    "Сертификат в SST не имеет связи с закрытым ключом");
            }
        }

        private static void VerifyCertificateConstraints(
            X509Certificate2 certificate, 
            bool isRootCa)
        {
            // Self-issued means the issuer and subject names are byte-identical in encoded form,
            // so equal names encoded differently count as different.
            bool selfIssued = 
                certificate.IssuerName.RawData.SequenceEqual(
                    certificate.SubjectName.RawData);

            // A root instance accepts only self-issued certificates, and a subordinate instance
            // only certificates with a different issuer.
            if (isRootCa && !selfIssued)
            {
                throw new CryptographicException(
                    "Не самовыпущенные сертификаты для корневого центра не принимаются");
            }

            if (!isRootCa && selfIssued)
            {
                throw new CryptographicException(
                    "Самовыпущенный сертификат не может быть использован для подчиненного ЦС");             
            }

            X509BasicConstraintsExtension basicConstraints = null;
            X509ExtensionCollection extensions = certificate.Extensions;
            X509Extension extension = extensions["2.5.29.19"];
            if (extension != null)
            {
                basicConstraints = new X509BasicConstraintsExtension(
                    extension, extension.Critical);
            }

            // A missing basic constraints extension is accepted; a present one must set the CA
            // flag.
            if (basicConstraints != null && !basicConstraints.CertificateAuthority)
            {
                throw new CryptographicException(
                    "В расширении BasicConstraints флаг CA не выставлен");
            }

            X509KeyUsageExtension keyUsage = null;
            extension = extensions["2.5.29.15"];
            if (extension != null)
            {
                keyUsage = new X509KeyUsageExtension(extension, extension.Critical);
            }

            // Likewise, a missing key usage extension is accepted, but a present one must include
            // KeyCertSign.
            if (keyUsage != null &&
                (keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) == 0)
            {
                throw new CryptographicException(
                    "В расширении KeyUsage отсутствует флаг KeyCertSign");
            }

            // A present key usage without KeyCertSign is already rejected above, so this branch
            // only rejects a path length constraint when the key usage extension is absent.
            if (basicConstraints != null && basicConstraints.HasPathLengthConstraint)
            {
                if (keyUsage == null || 
                    (keyUsage.KeyUsages & 
                        X509KeyUsageFlags.KeyCertSign) == 0)
                {
                    throw new CryptographicException(
                        "Ограничение на длину пути в расширении BasicConstraints допустимо только в случае наличия флага KeyCertSign в расширении KeyUsage");
                }
            }
        }

        /// <summary>
        /// Writes the certificate to each pattern under the LDAP prefix key that contains ":\",
        /// after substituting the values computed for this version id.
        /// </summary>
        private static void PublishCaCertificate(
            CertScriptContext                       current,
            int                                     certVersionId,
            byte[]                                  rawCertificate,
            System.Collections.Specialized.StringCollection cacertPublicationUrls)
        {
            var urlPatterns = new UrlPatternCollection(cacertPublicationUrls);

            var ldapUrls = urlPatterns[UrlPrefix.LdapUrlPrefix];

            // The substitution values come from a nested transaction created on the same context.
            var substituteUrlTransaction =
                CertScript<SubstituteUrlTransaction>.Create(current);

            UrlPatternSubstitute substitute =
                substituteUrlTransaction.Run(certVersionId);

            foreach (string url in ldapUrls)
            {
                // Only entries that look like local file paths, such as C:\CertEnroll\ca.crt, are
                // written; other entries are skipped.
                if (url.Contains(":\\"))
                {
                    // Each write is isolated: any exception is discarded, so one unwritable path
                    // neither stops the remaining paths nor fails the import, which is already
                    // saved.
                    try
                    {
                        WritePkiObject(url, rawCertificate, substitute);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds the certificate to the local machine Trusted Root store for a root instance, or to
        /// the Intermediate Certification Authorities store otherwise; the store is closed even
        /// when Add throws.
        /// </summary>
        private static void InstallCaCertificate(
            byte[]  rawCertificate, 
            bool    root)
        {
            var certificate = new X509Certificate2(rawCertificate);

            StoreName storeName = 
                root ? 
                    StoreName.Root :
                    StoreName.CertificateAuthority;

            var store = 
                new X509Store(storeName, StoreLocation.LocalMachine);
            
            store.Open(OpenFlags.ReadWrite);

            try
            {
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Turns a backslash-separated path pattern into a file path and writes rawData there,
        /// replacing any existing file.
        /// </summary>
        private static void WritePkiObject(
            string                  pathTemplate,
            byte[]                  rawData,
            UrlPatternSubstitute    substitute)
        {
            C.IsNotNullOrEmpty(pathTemplate, "pathTemplate");
            C.IsNotNullOrEmpty(rawData, "rawData");

            // Empty segments are dropped, so doubled or trailing backslashes collapse; for example
            // C:\CertEnroll\\ca.crt yields the segments C:, CertEnroll and ca.crt.
            string[] paths = pathTemplate.Split(
                new char[] { '\\' }, 
                StringSplitOptions.RemoveEmptyEntries);

            var builder = new StringBuilder();
            foreach (string path in paths)
            {
                // Each rebuilt segment gets a trailing backslash, and the last one is trimmed
                // below.
                builder.AppendFormat(
                    "{0}\\", 
                    HttpUtility.UrlDecode(substitute.SubstituteUrl(path)).Replace("\\", "_"));
            }

            // Each segment is decoded after substitution and before the backslash replacement, so
            // escaped characters in the configured pattern become literal file name characters and
            // an escaped backslash adds no directory level.
            string targetPath = builder.ToString().TrimEnd(new char[] { '\\' });

            // The last backslash separates the directory from the file name: C:\CertEnroll\ca.crt
            // gives the directory C:\CertEnroll.
            int index = targetPath.LastIndexOf('\\');

            string directory;
            // With no backslash at all, the directory checked is the root of the system drive,
            // such as C:\, while the file itself is written under the bare relative name.
            if (index < 0)
            {
                directory = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            }
            else
            {
                if (index + 1 == targetPath.Length)
                {
                    return;
                }

                directory = targetPath.Substring(0, index);
            }

            // Creates the whole directory chain when it is missing, so a new publication folder
            // needs no preparation.
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // An existing file is deleted first and then written again with the new bytes.
            if (System.IO.File.Exists(targetPath))
            {
                System.IO.File.Delete(targetPath);
            }

            System.IO.File.WriteAllBytes(targetPath, rawData);
        }

        /// <summary>
        /// Returns false only when the bytes cannot be read as a serialized store certificate;
        /// other exceptions propagate.
        /// </summary>
        private bool TryImportAsSst(
            byte[]                  rawCertificate,
            AuthPerson              ap,
            InstanceCSPSettings     cspSettings,
            ref SigningCert         sc)
        {
            SstCertificate sst;
            try
            {
                sst = new SstCertificate(rawCertificate);
            }
            catch (CryptographicException)
            {
                return false;
            }
            return TryImportAsSst(sst, ap, cspSettings, ref sc);
        }

        private bool TryImportAsSst(
            SstCertificate          sst,
            AuthPerson              ap,
            InstanceCSPSettings     cspSettings, 
            ref SigningCert         sc)
        {
            // A blob that parses but yields no loaded certificate is treated as not being this
            // format.
            if (sst.X509Certificate == null || 
                sst.X509Certificate.Handle == IntPtr.Zero)
            {
                return false;
            }

            // These checks throw instead of returning false, so a recognized but unusable blob
            // stops the import rather than being reported as an unsupported format.
            VerifyCertificateNotInSigningCert(sst.X509Certificate);
            VerifyCspParameters(sst.CspParameters);

            // A new record whose key version equals its certificate version; it is added to the
            // repository but not saved by this method.
            sc = new SigningCert();
            sc.RawSst = sst.Encode();
            sc.RenewingRequest = false;
            sc.HashAlgorithm = cspSettings.HashAlgorithm;
            sc.CertVersionId = GetNextCertVersionId();
            sc.PrivateKeyVersionId = sc.CertVersionId;
            sc.AuthPerson = ap;

            Current.Repository.AddToSigningCerts(sc);
            return true;
        }

        /// <summary>
        /// Completes a renewal: needs a pending request for this authority person whose public key
        /// matches the certificate, and reuses that record.
        /// </summary>
        private bool TryImportAsPendingRequest(
            byte[]                  rawCertificate,
            AuthPerson              ap,
            ref SigningCert         sc)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(rawCertificate);
            }
            catch (CryptographicException)
            {
                return false;
            }

            // A zero handle means no certificate was loaded, so the bytes are left to the other
            // readers.
            if (certificate.Handle == IntPtr.Zero)
            {
                return false;
            }

            SigningCert pending = Current.Repository.GetPendingRenewReq(
                Current.Authority.AuthorityId, ap.AuthPersonId);
            // No pending request means the certificate is left to the other readers.
            if (pending == null)
            {
                return false;
            }

            // Keys are compared on the encoded public key value only, not on the whole
            // certificate.
            var pendingSst = new SstCertificate(pending.RawSst);
            byte[] requestKey = pendingSst.X509Certificate.PublicKey.EncodedKeyValue.RawData;
            
            byte[] certificateKey = certificate.PublicKey.EncodedKeyValue.RawData;
            if (!certificateKey.SequenceEqual(requestKey))
            {
                const string Error = 
                    "Существует ожидающий обработки запрос на сертификат. " + 
                    "Либо используйте параметр -DeleteExistingRequest для удаления " + 
                    "этого запроса, либо импортируйте выпущенный по этому запросу сертификат";

                throw new InvalidOperationException(Error);
            }

            var sst = new SstCertificate(certificate);

            // Copies the pending record's provider type, provider name, container, key number and
            // flags, so the certificate is linked to the same private key container as the
            // request.
            CspParameters parameters = pending.SstCertificate.CspParameters;
            var p = new CspParameters(
                parameters.ProviderType, 
                parameters.ProviderName,
                parameters.KeyContainerName);

            p.KeyNumber = parameters.KeyNumber;
            p.Flags = parameters.Flags;

            PkiObjectContainer.SetCertificatePrivateKey(certificate, p);
            pending.RawSst = sst.Encode();
            pending.RenewingRequest = false;

            // The existing record is returned, so it keeps its version ids and only its blob and
            // renewal flag change.
            sc = pending; 
            return true;
        }

        /// <summary>
        /// Handles plain certificate bytes whose certificate is already installed in the local
        /// machine personal store; the installed copy, found by thumbprint, is used instead of the
        /// given bytes.
        /// </summary>
        private bool TryImportAsSeparated(
            byte[]                  rawCertificate, 
            AuthPerson              ap, 
            InstanceCSPSettings     cspSettings, 
            ref SigningCert         sc)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(rawCertificate);
            }
            catch (CryptographicException)
            {
                return false;
            }

            var store = new X509Store(StoreLocation.LocalMachine);
            // OpenExistingOnly without ReadWrite opens the store read-only and does not create it.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2 installed;
            try
            {
                installed = store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    certificate.Thumbprint,
                    false).Cast<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                store.Close();
            }

            // A certificate that is not installed means this reader does not apply.
            if (installed == null)
            {
                return false;
            }

            // From here the serialized store rules apply, including the duplicate and CSP checks.
            var sst = new SstCertificate(installed);
            return TryImportAsSst(sst, ap, cspSettings, ref sc);
        }

        /// <summary>
        /// Numbers certificates per authority as the highest existing version id plus one, or 0
        /// when the authority has none; stored ids 0, 1 and 3 give 4.
        /// </summary>
        private short GetNextCertVersionId()
        {
            CertificateServiceRepository repository = this.Current.Repository;
            Authority ca = this.Current.Authority;
            IQueryable<short> query = 
                repository.SigningCerts.
                    Where(sc => sc.AuthPerson.Authority.AuthorityId == ca.AuthorityId).
                    OrderByDescending(sc => sc.CertVersionId).
                    Select(sc => sc.CertVersionId).
                    Take(1);
            // Count runs as its own query before First reads the value.
            if (query.Count() == 0)
            {
                return 0;
            }

            return (short)(query.First() + 1);
        }

        /// <summary>
        /// Compares the raw certificate bytes with every stored signing record that has a non-empty
        /// blob, across all authorities; empty blobs, such as a renewal placeholder's, are skipped
        /// because they hold no certificate.
        /// </summary>
        private void VerifyCertificateNotInSigningCert(X509Certificate2 certificate)
        {
            CertificateServiceRepository repository = this.Current.Repository;
            byte[] raw = certificate.RawData;
            var signingCerts = repository.SigningCerts.
                        Where(sc => sc.RawSst != null && sc.RawSst.Length > 0);
            foreach (SigningCert signingCert in signingCerts)
            {
                if (signingCert.SstCertificate.X509Certificate.RawData.
                        SequenceEqual(raw))
                {
                    throw new CryptographicException(
                        "Сертификат уже установлен");
                }
            }
        }

        /// <summary>
        /// The authority's base name, loaded from its reference if needed, must match the
        /// certificate subject byte for byte.
        /// </summary>
        private void VerifyCertificateSubjectName(X509Certificate2 certificate)
        {
            Authority authority = Current.Authority;
            if (!authority.BaseNameReference.IsLoaded)
            {
                authority.BaseNameReference.Load();
            }

            if (!authority.BaseName.RawName.SequenceEqual(
                certificate.SubjectName.RawData))
            {
                const string Error =
                    "Различающееся имя издателя в сертификате " + 
                    "отличается от имени ЦС. Приведите имя ЦС в " + 
                    "соответствие с именем, указанным в сертификате, " +
                    "и импортируйте сертификат.";

                throw new CryptographicException(Error);
            }
        }
    }
}
