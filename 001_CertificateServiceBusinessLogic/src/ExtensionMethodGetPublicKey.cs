/*
 * Finds the stored public key record whose hash equals the SHA-1 hash of the given raw key bytes.
 * The lookup uses a query compiled once into a static delegate and reused on every call with the
 * caller's repository.
 */
using System;
using System.Data.Objects;
using System.Linq;
using System.Security.Cryptography;

using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Метод-расширение для получения публичного ключа с некоторым хэш сумм
    /// </summary>
    public static class ExtensionMethodGetPublicKey
    {
        #region Данные
        /// <summary>
        /// The compiled query returns the first key with an equal RawPublicKeyHash, or null when
        /// none matches.
        /// </summary>
        private static readonly Func<CertificateServiceRepository, byte[], PubKey>
            CompiledGetPublicKeyByPublicKeyHash =
                CompiledQuery.Compile<CertificateServiceRepository, byte[], PubKey>(
                    (repository, rawPublicKeyHash) =>
                        repository.PublicKeys
                            .Where(pk => pk.RawPublicKeyHash == rawPublicKeyHash)
                            .FirstOrDefault()
                );
        #endregion

        #region Методы
        /// <summary>
        /// Получить запись о ключевой паре Конфиденциальности
        /// соответствующей указанным сырым данным открытого ключа
        /// </summary>
        public static PubKey GetPublicKeyByRawData(this CertificateServiceRepository repository, byte[] rawData)
        {
            byte[] keyHash;
            // The hash provider is disposed once the hash is computed. The 20-byte SHA-1 result is
            // the value compared with RawPublicKeyHash.
            using (var sha1Provider = SHA1.Create())
            {
                keyHash = sha1Provider.ComputeHash(rawData);
            }
            // Returns null when no stored key has this hash.
            return ExtensionMethodGetPublicKey
                .CompiledGetPublicKeyByPublicKeyHash(repository, keyHash);
        }
        #endregion
    }
}
