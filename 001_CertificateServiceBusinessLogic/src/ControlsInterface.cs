/*
 * Handles control operations on a certification authority's signing certificates and access
 * accounts, each as a CertScript transaction on Current's repository and authority.
 * ReleasePrivateKeyTransaction strips usage flags from a key registration and unloads the key once
 * none remain. ControlSigningCertTransaction sends each control action through it, then updates or
 * deletes the stored certificate. GetSigningCertInfoTransaction gathers a certificate's properties
 * and key status, trying a background CRL key load when allowed. GetSigningCertCountTransaction
 * derives a count from the highest version id, and ControlPersonTransaction activates, holds, adds
 * or removes access persons.
 */
using System;
using System.Linq;

using CryptoPro.ComTypes;
using System.Data;
using CertificateService.BusinessEntities;
using System.Data.Objects;
using System.Transactions;
using System.Web.Security;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Транзакция выгрузки закрытого ключа
    /// </summary>
    public class ReleasePrivateKeyTransaction : CertScript
    {
        /// <summary>
        /// Выполнить выгрузку закрытого ключа
        /// </summary>
        /// <param name="certVersionId">Идентификатор сертификата</param>
        /// <param name="removingUsages">Снимаемые назначения закрытого ключа</param>
        public void Run(int certVersionId, AuthorityKeyUsage removingUsages)
        {
            var repo = Current.Repository;
            var authority = Current.Authority;
            
            var sc = ExtensionMethodGetSigningCertByCertVersionId.GetSigningCert(repo, authority.AuthorityId, certVersionId);
            using (KeySrvClient keySrvClient = new KeySrvClient())
            {                
                // Registrations are keyed by the certificate's raw bytes; a negative id means the
                // key was never registered, and the method returns with nothing changed.
                int regId = keySrvClient.KeyService.FindRegistrationId(sc.SstCertificate.X509Certificate.RawData);

                //ключ не зарегистрирован в СОКТД
                if (regId < 0) { return; }

                // удаление назначения для использования ключа
                UpdateKeyUsage(keySrvClient, regId, removingUsages);

                //ключ еще не загружен в СОКБ
                if (!keySrvClient.KeyService.PrivateKeyAcquired(regId)) { return; }
                
                // Usages are stripped even when the key is not loaded. The key is unloaded only
                // when no usage remains: removing CrlSigning from CertificateSigning|CrlSigning
                // keeps it loaded, while removing it from CrlSigning alone unloads it.
                AuthorityKeyUsage usages = keySrvClient.GetKeyUsage(regId);
                if (usages == AuthorityKeyUsage.None)
                {
                    keySrvClient.KeyService.ReleasePrivateKey(regId);
                }                
            }
        }

        /// <summary>
        /// XOR flips a bit, so each flag is flipped only when it is both set and requested for
        /// removal, which makes each step a clear, not a toggle. Removing unset flags changes
        /// nothing, other flags are kept, and the result is written back even when unchanged.
        /// </summary>
        private static void UpdateKeyUsage(KeySrvClient keySrvClient, int regId, AuthorityKeyUsage removingUsages)
        {
            AuthorityKeyUsage keyUsage = keySrvClient.GetKeyUsage(regId);

            if (keyUsage.HasFlag(AuthorityKeyUsage.CertificateSigning) && removingUsages.HasFlag(AuthorityKeyUsage.CertificateSigning))
            {
                keyUsage ^= AuthorityKeyUsage.CertificateSigning;
            }
            if (keyUsage.HasFlag(AuthorityKeyUsage.PublicKeyEncipherment) && removingUsages.HasFlag(AuthorityKeyUsage.PublicKeyEncipherment))
            {
                keyUsage ^= AuthorityKeyUsage.PublicKeyEncipherment;
            }
            if (keyUsage.HasFlag(AuthorityKeyUsage.CrlSigning) && removingUsages.HasFlag(AuthorityKeyUsage.CrlSigning))
            {
                keyUsage ^= AuthorityKeyUsage.CrlSigning;
            }

            keySrvClient.SetKeyUsage(regId, keyUsage);
        }
    }

    /// <summary>
    /// Транзакция получения информации по ИКМ
    /// </summary>
    public class GetSigningCertInfoTransaction : CertScript
    {
        /// <summary>
        /// Выполнить получение свойств ИКМ
        /// </summary>
        /// <param name="certVersionId">Сертификат</param>    
        /// <returns>Интерфейс по ИКМ</returns>
        public CryptoPro.ComTypes.ISigningCertInfo Run(int certVersionId)
        {            
            var repo = Current.Repository;
            var authority = Current.Authority;
            var sc = ExtensionMethodGetSigningCertByCertVersionId.GetSigningCert(repo, authority.AuthorityId, certVersionId);

            // A missing certificate yields null from this method rather than an exception.
            if (sc == null)
            {
                return null;
            }
            
            string personName = ExtensionMethodGetAuthPersonNameBySigningCert.GetAuthPersonName(repo, sc);

            var si = new SigningCertInfo();
            //values from Repository
            si.CertVersionId = sc.CertVersionId;
            si.AccountName = personName;
            si.CAVersion = sc.CertRevision.ToCAVersion();
            // Key status starts empty and gains one flag for each usage the loaded key serves.
            si.PrivateKeyAcquired = AuthorityKeyUsage.None;

            // Certificate-derived fields are filled only when the stored SST data is non-empty;
            // otherwise the result carries just the repository values.
            if (sc.RawSst  != null && sc.RawSst.Length > 0)
            {
                si.CertificateSigning = sc.IsAcceptableFor(AuthorityKeyUsage.CertificateSigning);
                si.CRLSigning = sc.IsAcceptableFor(AuthorityKeyUsage.CrlSigning);

                var Signature = sc.SignatureAlgorithm;
                if (Signature != null && Signature.Oid != null)
                {
                    si.CspSigningAlgorithmOid = Signature.Oid.Value;
                }

                si.CspHashAlgorithmOid = CryptoPro.CertEncode.OidInfoFinder.GetHashOid(sc.HashAlgorithm).Value;
  
                if (sc.SstCertificate.CspParameters != null)
                {
                    // Machine key store is reported when UseMachineKeyStore is set among the CSP
                    // flags; without CSP parameters the fields fall back to false, an empty
                    // provider name and type 0.
                    si.CspMachineKeySet = ((sc.SstCertificate.CspParameters.Flags & 
                        System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore) ==
                        System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore);
                    si.CspProvider = sc.SstCertificate.CspParameters.ProviderName;
                    si.CspProviderType = sc.SstCertificate.CspParameters.ProviderType;
                }
                else
                {
                    si.CspMachineKeySet = false;
                    si.CspProvider = String.Empty; ;
                    si.CspProviderType = 0;
                }

                si.SetRawCertificate(sc.SstCertificate.X509Certificate.RawData);

                if (AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCertificateIssuing(sc))
                {
                    si.PrivateKeyAcquired |= AuthorityKeyUsage.CertificateSigning;
                }

                if (AuthorityPrivateKeyStatusTransaction.IsPrivateKeyAcquiredForCrlIssuing(sc))
                {
                    si.PrivateKeyAcquired |= AuthorityKeyUsage.CrlSigning;
                }
                else if (si.CRLSigning)
                {
                    // Tried only when the CRL key is not loaded but the certificate is acceptable
                    // for CRL signing. CrlSigning is reported when the call returns true, and an
                    // exception from the load propagates out of Run.
                    if (AcquirePrivateKeyTransaction.AutoLoadKeyForCrlSigning(Current, sc))
                    {
                        si.PrivateKeyAcquired |= AuthorityKeyUsage.CrlSigning;
                    }
                }
            }

            return si;
        }
    }

    /// <summary>
    /// Транзакция получения числа ИКМ
    /// </summary>
    public class GetSigningCertCountTransaction : CertScript
    {
        /// <summary>
        /// Compiled once and shared by all calls: selects the highest CertVersionId among signing
        /// certificates whose person belongs to the given authority.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, Guid, short> GetSigningCertCount =
            CompiledQuery.Compile<CertificateServiceRepository, Guid, short>(
                (repository, authorityId) => repository.SigningCerts
                    .Where(n => n.AuthPerson.Authority.AuthorityId == authorityId)
                    .Max(c => c.CertVersionId));

        /// <summary>
        /// Выполнить получение числа ИКМ
        /// </summary>
        /// <returns>Число ИКМ</returns>
        public int Run()
        {
            var repo = Current.Repository;
            var authorityId = Current.Authority.AuthorityId;
            short max;
            try
            {
                // With no matching rows, Max over a non-nullable short fails with
                // InvalidOperationException, which is reported as a count of zero.
                max = GetSigningCertCount(repo, authorityId);
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
            // The count is the highest id plus one: ids 0, 1 and 2 give 3.
            return max + 1;
        }
    }

    /// <summary>
    /// Транзакция изменения статуса ассоциированного закрытого ключа ИКМ
    /// </summary>
    public class ControlSigningCertTransaction : CertScript
    {
        /// <summary>
        /// Выполнить изменение статуса ассоциированного закрытого ключа ИКМ
        /// </summary>
        /// <param name="certVersionId">Идентификатор сертификата</param>
        /// <param name="action">Действие с сертификатом</param>
        public void Run(int certVersionId, SigningCertControls action)
        {
            var repo = Current.Repository;
            var authority = Current.Authority;
            // Stays None for the release and acquire actions, so the release step below strips no
            // usage for them.
            AuthorityKeyUsage usage = AuthorityKeyUsage.None;

            var sc = ExtensionMethodGetSigningCertByCertVersionId.GetSigningCert(repo, authority.AuthorityId, certVersionId);
            switch (action)
            {               
                // The usage cases set the flags to remove and jump to the shared release step; the
                // nested switch afterwards applies the action to the stored certificate.
                case SigningCertControls.DeleteSigningCert:                                        
                    usage = AuthorityKeyUsage.CrlSigning | AuthorityKeyUsage.CertificateSigning; // удаление - никогда не возвращать закрытый ключ обратно
                    goto case SigningCertControls.ReleasePrivateKey;
                case SigningCertControls.DisableCrlSigning:
                    usage = AuthorityKeyUsage.CrlSigning;
                    goto case SigningCertControls.ReleasePrivateKey;
                case SigningCertControls.DisableCertificateSigning:
                    usage = AuthorityKeyUsage.CertificateSigning;
                    goto case SigningCertControls.ReleasePrivateKey;
                case SigningCertControls.ReleasePrivateKey:
                case SigningCertControls.AcquirePrivateKey:                                        
                    // Runs on the same context; with usage None the key is unloaded only if its
                    // registration already has no usages.
                    ReleasePrivateKeyTransaction transaction = CertScript<ReleasePrivateKeyTransaction>.Create(Current);
                    transaction.Run(certVersionId, usage);
                    switch (action)                    
                    {
                        case SigningCertControls.DeleteSigningCert:
                            DeleteSigningCertificate(sc);
                            break;
                        case SigningCertControls.DisableCrlSigning:
                            DisableSigningCertKeyUsage(sc, AuthorityKeyUsage.CrlSigning);
                            break;
                        case SigningCertControls.DisableCertificateSigning:
                            DisableSigningCertKeyUsage(sc, AuthorityKeyUsage.CertificateSigning);
                            break;                        
                        case SigningCertControls.AcquirePrivateKey:
                            // Acquire here only adds CertificateSigning to the stored usage; it
                            // does not call AcquirePrivateKeyTransaction.
                            sc.KeyUsage |= AuthorityKeyUsage.CertificateSigning;
                            break;
                        case SigningCertControls.ReleasePrivateKey:
                            // A release leaves the stored usages as they are.
                            break;                            
                    }
                    break;
                default:
                    // Any value outside the six handled actions is rejected.
                    throw new ArgumentOutOfRangeException("action", action, @"Указано неккоректный код управления ключом");
            }
        }
        
        /// <summary>
        /// Выполнить акутализацию  назначения и удаление ассоциированного закрытого ключа ИКМ
        /// </summary>
        /// <param name="sc">Сертификат</param>
        /// <param name="usage">Назначение</param>       
        static void DisableSigningCertKeyUsage(SigningCert sc, AuthorityKeyUsage usage)
        {
            // Both flags together clear the stored usage outright. A single flag is flipped with
            // XOR only after IsAcceptableFor returns true.
            var both = AuthorityKeyUsage.CrlSigning | AuthorityKeyUsage.CertificateSigning;
            if (usage == both)
            {
                sc.KeyUsage = AuthorityKeyUsage.None;
            }
            else if (sc.IsAcceptableFor(usage))
            {
                sc.KeyUsage ^= usage;
            }
        }

        /// <summary>
        /// Удалить сертификат из базы данных
        /// </summary>
        /// <param name="sc">Сертификат</param>
        void DeleteSigningCertificate(SigningCert sc)
        {
            // Requests are loaded on demand so the count below reflects the database.
            if (!sc.Requests.IsLoaded)
            {
                sc.Requests.Load();
            }
            // A certificate with any requests is refused; by this point Run has already passed its
            // usage to the release step.
            if (sc.Requests.Count > 0)
            {
                throw new System.InvalidOperationException("Уже выпущен по крайней мере один сертификат");
            }
            
            // DeleteObject marks the entity for deletion in the repository context; the row goes
            // when the context is saved.
            Current.Repository.DeleteObject(sc);
        }
    }

    /// <summary>
    /// Транзакция управления пользовательской УЗ
    /// </summary>
    public class ControlPersonTransaction : CertScript
    {
        /// <summary>
        /// Stored status codes: 0 means active and 1 means on hold.
        /// </summary>
        private const byte PersonStatusActive = 0;
        private const byte PersonStatusHold = 1;

        /// <summary>
        /// Обрабатывает действия для пользователя доступа
        /// </summary>
        /// <param name="accountName">Учетная запись</param>
        /// <param name="personName">Имя пользователя доступа</param>
        /// <param name="controls">Управляющие параметры</param>
        public void Run(string accountName, string personName, PersonControls controls)
        {
            switch (controls)
            {
                case PersonControls.Activate:
                    ControlPersonSetActive(accountName);
                    break;
                case PersonControls.SetOnHold:
                    ControlPersonSetHold(accountName);
                    break;
                case PersonControls.AddAuthPerson:
                    Name name = new Name(DistinguishedNameEncodingSettings.ForceUtf8Unicode);
                    name["2.5.4.3"] = personName;
                    var tx = CertScript<NewAuthPersonTransaction>.Create(Current);
                    tx.Run(accountName, name);
                    break;
                case PersonControls.RemoveAuthPerson:
                    // Removal is delegated entirely to RemoveAuthPersonTransaction, keyed by
                    // account name.
                    var tx2 = CertScript<RemoveAuthPersonTransaction>.Create(Current);
                    tx2.Run(accountName);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("controls", controls, @"Недопустимое значение типа PersonControls");
            }
        }

        /// <summary>
        /// Активирует пользователя
        /// </summary>
        /// <param name="accountName">Учетная запись</param>
        void ControlPersonSetActive(string accountName)
        {            
            var repo = Current.Repository;
            var authId = Current.Authority.AuthorityId;
            string authorityName = Current.AuthorityName;
            AuthPerson ap = ExtensionMethodGetAuthPersonByPersonName.GetAuthPerson(repo, authId, authorityName, accountName);
            // The status is written only when it differs, so activating an already active person
            // leaves the entity unmodified.
            if (ap.PersonStatus != PersonStatusActive)
            {
                ap.PersonStatus = PersonStatusActive;
            }
        }

        /// <summary>
        /// Блокирует пользователя
        /// </summary>
        /// <param name="accountName">Учетная запись</param>
        void ControlPersonSetHold(string accountName)
        {
            var repo = Current.Repository;
            var authId = Current.Authority.AuthorityId;
            string authorityName = Current.AuthorityName;
            AuthPerson ap = ExtensionMethodGetAuthPersonByPersonName.GetAuthPerson(repo, authId, authorityName, accountName);
            // Same pattern as activation: a person already on hold is left unmodified.
            if (ap.PersonStatus != PersonStatusHold)
            {
                ap.PersonStatus = PersonStatusHold;
            }
        }
    }
}
