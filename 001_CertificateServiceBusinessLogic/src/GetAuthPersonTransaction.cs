/*
 * Reads CA administrator records for the authority bound to the current script context, taking the
 * repository and authority from Current. Run returns the administrator records the repository
 * gives for the current authority id, with the second argument fixed to true.
 * GetNamePropertyOrListOfAvaibleComponents finds one administrator by account name and makes sure
 * its name entity is loaded. It then decodes the stored raw distinguished name and returns either
 * the value of one requested attribute or, when none is requested, a newline-separated list of the
 * attribute names present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CertificateService.BusinessEntities;
using CryptoPro.CertEncode;
using CryptoPro.Shared;
using System.Security.Cryptography.X509Certificates;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Процесс получения информации об администраторе ЦС.
    /// </summary>
    public class GetAuthPersonTransaction : CertScript
    {
        /// <summary>
        /// Реализация бизнес-логики для получения информации об администраторе ЦС.
        /// </summary>
        /// <returns>Информация об администраторе ЦС.</returns>
        public IEnumerable<AuthPerson> Run()
        {
            CertificateServiceRepository repository = Current.Repository;
            var authorityId = Current.Authority.AuthorityId;
            return repository.GetAuthPersonsForAuthority(authorityId, true);
        }
        
        public string GetNamePropertyOrListOfAvaibleComponents(string accountName, string propertyName)
        {
            CertificateServiceRepository repository = Current.Repository;
            string authorityName = Current.AuthorityName;
            Guid authorityId = Current.Authority.AuthorityId;
            AuthPerson ap = repository.GetAuthPerson(authorityId, authorityName, accountName);
            // The name reference is loaded only when not already loaded, so that ap.Name.RawName
            // below is read from the stored name entity.
            if (!ap.NameReference.IsLoaded)
                ap.NameReference.Load();

            var rawName = new X500DistinguishedName(ap.Name.RawName);
            var decoder = new DistinguishedNameDecoder(rawName);
            var name = new DistinguishedName(decoder, DistinguishedNameEncodingSettings.ForceUtf8Unicode);
            
            if (string.IsNullOrEmpty(propertyName))
            {
                // Only the first attribute of each RDN is taken, and repeated keys collapse to
                // one. Each OID key is shown by the name OidNameCorrelator.ToUS gives for it, or
                // as the OID text when that is empty. For example, two RDNs keyed by the same OID
                // yield a single line.
                var attributes = name
                    .Select(rdn => rdn.First())
                    .GroupBy(c => c.Key)
                    .Select(c => c.Key)
                    .Select(k => !string.IsNullOrEmpty(OidNameCorrelator.ToUS(k)) ? OidNameCorrelator.ToUS(k) : k)
                    .ToArray();
                return string.Join(Environment.NewLine, attributes);
            }
            // A non-empty propertyName is passed straight to the DistinguishedName indexer, so its
            // result is whatever that indexer gives for the key.
            return name[propertyName];
        }
    }
}
