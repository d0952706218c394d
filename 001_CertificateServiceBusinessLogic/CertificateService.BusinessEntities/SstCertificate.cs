/*
 * Holds a CA certificate with a reference to its private key container, and reads and writes it in
 * the serialized store layout. The byte constructor checks the header and collects property
 * elements up to the first certificate element. A key-provider-info element seen before that
 * certificate becomes the stored CspParameters. The certificate constructor stores only the
 * certificate, so its key reference is looked up on each read: first PkiObjectContainer, then the
 * certificate's own private key. Encode writes the header, the key element when a reference
 * exists, the certificate element and a zero terminator, a layout the byte constructor reads back.
 */
namespace CertificateService.BusinessEntities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using CryptoPro.CertEncode;

    /// <summary>
    /// Сертификат ЦС со ссылкой на контейнер его закрытого ключа в формате сериализованного
    /// хранилища (Microsoft Serialized Certificate Store, .sst): заголовок (0, "CERT"), элементы
    /// { DWORD propId, DWORD encodingType, DWORD cb, cb байт }, где свойства предшествуют
    /// сертификату (propId 32), и завершающий элемент из нулей. Ссылка на ключ - свойство
    /// CERT_KEY_PROV_INFO_PROP_ID (2).
    /// </summary>
    public class SstCertificate
    {
        /// <summary>
        /// Second DWORD of the header, after a zero DWORD; the byte constructor requires both, and
        /// Encode writes both.
        /// </summary>
        private const uint Magic = 0x54524543;

        private const uint CertPropId = 32;

        private const uint KeyProvInfoPropId = 2;

        /// <summary>
        /// Written as the encoding type of every element; the reader skips this field.
        /// </summary>
        private const uint X509AsnEncoding = 1;

        /// <summary>
        /// The bit in the key-provider-info flags field that maps to and from UseMachineKeyStore;
        /// no other flag is carried.
        /// </summary>
        private const int CryptMachineKeyset = 0x20;

        /// <summary>
        /// Key spec that Encode writes when KeyNumber is not positive.
        /// </summary>
        private const int AtKeyExchange = 1;

        /// <summary>
        /// Set once by either constructor; the byte constructor's loop stops as soon as it is
        /// non-null.
        /// </summary>
        private readonly X509Certificate2 certificate;

        /// <summary>
        /// Ссылка на ключ из разобранного SST; для сертификата, переданного объектом, она
        /// читается из самого сертификата при каждом обращении.
        /// </summary>
        private readonly CspParameters parsedCspParameters;

        /// <summary>
        /// Сертификат и ссылка на ключ, которую он несет: заданная через
        /// PkiObjectContainer.SetCertificatePrivateKey или его закрытый ключ.
        /// </summary>
        public SstCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            this.certificate = certificate;
        }

        /// <summary>
        /// Разбирает SST; берется первый сертификат хранилища.
        /// </summary>
        /// <exception cref="CryptographicException">Данные не являются SST с сертификатом.</exception>
        public SstCertificate(byte[] rawSst)
        {
            if (rawSst == null)
            {
                throw new ArgumentNullException("rawSst");
            }

            // Any failure other than a CryptographicException (short data, overflow, bad key info
            // offsets) is rethrown as a format CryptographicException.
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(rawSst, false)))
                {
                    if (reader.ReadUInt32() != 0 || reader.ReadUInt32() != Magic)
                    {
                        throw new CryptographicException("Данные не являются сериализованным хранилищем сертификатов");
                    }

                    // Properties read before the certificate, by id; a repeated id keeps the last
                    // value.
                    var properties = new Dictionary<uint, byte[]>();
                    // Ends at the first certificate element, so later certificates and properties
                    // are never read.
                    while (this.certificate == null)
                    {
                        uint propId = reader.ReadUInt32();
                        reader.ReadUInt32();
                        // Checked, so a length above int.MaxValue throws OverflowException, which
                        // is wrapped as a format error below.
                        int length = checked((int)reader.ReadUInt32());
                        // The terminator element; reaching it with no certificate is caught by the
                        // check after the try.
                        if (propId == 0 && length == 0)
                        {
                            break;
                        }

                        byte[] data = reader.ReadBytes(length);
                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing, so a truncated element is detected here.
                        if (data.Length != length)
                        {
                            throw new EndOfStreamException();
                        }

                        if (propId == CertPropId)
                        {
                            this.certificate = new X509Certificate2(data);
                            byte[] keyProvInfo;
                            // Only key info that precedes the certificate is found, which is why
                            // Encode writes it first.
                            if (properties.TryGetValue(KeyProvInfoPropId, out keyProvInfo))
                            {
                                this.parsedCspParameters = DecodeKeyProvInfo(keyProvInfo);
                            }
                        }
                        else
                        {
                            properties[propId] = data;
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                // Rethrown as is, so this method's own messages are not wrapped by the general
                // handler.
                throw;
            }
            catch (Exception exception)
            {
                throw new CryptographicException("Неверный формат сериализованного хранилища сертификатов", exception);
            }

            if (this.certificate == null)
            {
                throw new CryptographicException("Сериализованное хранилище не содержит сертификатов");
            }
        }

        public X509Certificate2 X509Certificate
        {
            get { return this.certificate; }
        }

        /// <summary>
        /// Контейнер закрытого ключа или null, если сертификат с ключом не связан.
        /// </summary>
        public CspParameters CspParameters
        {
            get
            {
                if (this.parsedCspParameters != null)
                {
                    // Returns a fresh copy, so a caller changing the result does not alter the
                    // parsed reference.
                    return Copy(this.parsedCspParameters);
                }

                // With no parsed reference: the key set through PkiObjectContainer, else the
                // certificate's own CSP key, else null.
                return PkiObjectContainer.GetCertificatePrivateKey(this.certificate) ?? GetCspParameters(this.certificate);
            }
        }

        public byte[] Encode()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0u);
                writer.Write(Magic);
                // For a certificate passed as an object, this may probe the machine key store
                // through GetCspParameters.
                CspParameters parameters = this.CspParameters;
                if (parameters != null)
                {
                    // Written before the certificate element because the byte constructor only
                    // uses properties that precede it.
                    WriteElement(writer, KeyProvInfoPropId, EncodeKeyProvInfo(parameters));
                }

                WriteElement(writer, CertPropId, this.certificate.RawData);
                // Terminator: a propId, encoding type and length that are all zero.
                writer.Write(new byte[12]);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static void WriteElement(BinaryWriter writer, uint propId, byte[] data)
        {
            writer.Write(propId);
            writer.Write(X509AsnEncoding);
            writer.Write((uint)data.Length);
            writer.Write(data);
        }

        /// <summary>
        /// CRYPT_KEY_PROV_INFO в сериализованном виде: семь DWORD (смещение имени контейнера,
        /// смещение имени CSP, тип CSP, флаги, число параметров, смещение параметров, тип ключа),
        /// затем строки UTF-16 с завершающим нулем; смещения от начала структуры.
        /// </summary>
        private static byte[] EncodeKeyProvInfo(CspParameters parameters)
        {
            // Null or empty names give empty arrays, which are written with offset 0 below.
            byte[] container = ToUnicodeZ(parameters.KeyContainerName);
            byte[] provider = ToUnicodeZ(parameters.ProviderName);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                const int HeaderLength = 7 * 4;
                // Offsets are counted from the start of the structure. Example: container "AB"
                // encodes to 6 bytes, so the container offset is 28 and the provider offset is 28
                // + 6 = 34.
                writer.Write(container.Length == 0 ? 0 : HeaderLength);
                writer.Write(provider.Length == 0 ? 0 : HeaderLength + container.Length);
                writer.Write(parameters.ProviderType);
                writer.Write((parameters.Flags & CspProviderFlags.UseMachineKeyStore) != 0 ? CryptMachineKeyset : 0);
                // The parameter count and parameter offset are zero; no provider parameters are
                // written.
                writer.Write(0);
                writer.Write(0);
                // A non-positive KeyNumber, such as the CspParameters default of -1, is written as
                // AtKeyExchange.
                writer.Write(parameters.KeyNumber > 0 ? parameters.KeyNumber : AtKeyExchange);
                writer.Write(container);
                writer.Write(provider);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static CspParameters DecodeKeyProvInfo(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data, false)))
            {
                int containerOffset = reader.ReadInt32();
                int providerOffset = reader.ReadInt32();
                int providerType = reader.ReadInt32();
                int flags = reader.ReadInt32();
                // The parameter count and parameter offset are skipped.
                reader.ReadInt32();
                reader.ReadInt32();
                int keySpec = reader.ReadInt32();
                return new CspParameters(providerType, ReadUnicodeZ(data, providerOffset), ReadUnicodeZ(data, containerOffset))
                {
                    KeyNumber = keySpec,
                    Flags = (flags & CryptMachineKeyset) != 0 ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags,
                };
            }
        }

        private static byte[] ToUnicodeZ(string value)
        {
            return string.IsNullOrEmpty(value) ? new byte[0] : Encoding.Unicode.GetBytes(value + "\0");
        }

        private static string ReadUnicodeZ(byte[] data, int offset)
        {
            // Offset 0 marks an absent name, so an empty name written by EncodeKeyProvInfo comes
            // back as null.
            if (offset == 0)
            {
                return null;
            }

            int end = offset;
            // Scans in 2-byte steps for a UTF-16 zero. Example: "AB\0" at offset 28 stops with end
            // 32 and decodes 4 bytes. Without a zero, the scan stops at the array end.
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
            {
                end += 2;
            }

            return Encoding.Unicode.GetString(data, offset, end - offset);
        }

        /// <summary>
        /// Контейнер закрытого ключа сертификата; имя CSP, если ключ его не называет, - CSP этого
        /// типа по умолчанию, как его называет Windows.
        /// </summary>
        private static CspParameters GetCspParameters(X509Certificate2 certificate)
        {
            if (!certificate.HasPrivateKey)
            {
                return null;
            }

            AsymmetricAlgorithm key = certificate.PrivateKey;
            var csp = key as ICspAsymmetricAlgorithm;
            // A private key that is not CSP-based yields no container reference.
            if (csp == null)
            {
                return null;
            }

            CspKeyContainerInfo info = csp.CspKeyContainerInfo;
            var parameters = new CspParameters(
                info.ProviderType,
                string.IsNullOrEmpty(info.ProviderName) ? CryptProvider.DefaultMachine(info.ProviderType) : info.ProviderName,
                info.KeyContainerName)
            {
                KeyNumber = (int)info.KeyNumber,
            };

            // The machine store flag is set when the CSP reports it, or when the probe opens the
            // container in the machine store.
            if (info.MachineKeyStore || IsInMachineKeySet(parameters, key is DSA))
            {
                parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            }

            return parameters;
        }

        /// <summary>
        /// Mono называет любой контейнер пользовательским (MachineKeyStore всегда false), поэтому
        /// контейнер ищется в хранилище ключей компьютера.
        /// </summary>
        private static bool IsInMachineKeySet(CspParameters parameters, bool dsa)
        {
            // UseExistingKey makes the provider constructor throw when the container is missing,
            // instead of creating a new key.
            var probe = new CspParameters(parameters.ProviderType, parameters.ProviderName, parameters.KeyContainerName)
            {
                Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.UseMachineKeyStore,
            };

            try
            {
                // A DSA key is probed with the DSA provider and any other key with the RSA
                // provider; the provider is disposed at once, since only success matters.
                using (dsa ? (AsymmetricAlgorithm)new DSACryptoServiceProvider(probe) : new RSACryptoServiceProvider(probe))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies only the provider type, provider name, container name, KeyNumber and Flags.
        /// </summary>
        private static CspParameters Copy(CspParameters parameters)
        {
            return new CspParameters(parameters.ProviderType, parameters.ProviderName, parameters.KeyContainerName)
            {
                KeyNumber = parameters.KeyNumber,
                Flags = parameters.Flags,
            };
        }
    }
}
