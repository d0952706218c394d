// Stand-in for the outside library CryptoPro.CertEncode (not available here): the four serial number forms the CA settings choose between.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// Серийные номера - содержимое DER INTEGER, старший байт первым; все формы положительны и
    /// минимальны (X509CertificateInfoEncoder.SetSerialNumber).
    /// </summary>
    public static class SerialNumberGenerator
    {
        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

        /// <summary>
        /// Форма Microsoft CA: 10 байт = 4 случайных (первый 0x40..0x7F) | индекс сертификата ЦС
        /// (2 байта) | номер запроса (4 байта).
        /// </summary>
        public static byte[] CreateDefaultMscaSerial(int certificateIndex, int compatRequestId)
        {
            byte[] serial = MscaBytes(certificateIndex, compatRequestId);
            serial[0] = (byte)((serial[0] & 0x3F) | 0x40);
            return serial;
        }

        /// <summary>
        /// Та же форма с произвольным (ненулевым) первым байтом: если его старший бит установлен,
        /// впереди остается знаковый байт 0x00 (11 байт).
        /// </summary>
        public static byte[] CreateDefaultMscaSignedSerial(int certificateIndex, int compatRequestId)
        {
            byte[] serial = MscaBytes(certificateIndex, compatRequestId);
            serial[0] |= 0x01;
            return WithSignByte(serial);
        }

        /// <summary>
        /// Форма УЦ 2.0: версия ЦС (без старших нулевых байтов) | 16 байт идентификатора запроса
        /// (Guid.ToByteArray); старший бит первого байта сброшен.
        /// </summary>
        public static byte[] CreateCa20Serial(int caVersion, Guid requestId)
        {
            byte[] serial = Ca20Bytes(caVersion, requestId);
            serial[0] &= 0x7F;
            return TrimLeadingZeros(serial);
        }

        /// <summary>Та же форма без сброса бита: при установленном старшем бите впереди байт 0x00.</summary>
        public static byte[] CreateCa20LeadingZeroSerial(int caVersion, Guid requestId)
        {
            return WithSignByte(TrimLeadingZeros(Ca20Bytes(caVersion, requestId)));
        }

        private static byte[] MscaBytes(int certificateIndex, int compatRequestId)
        {
            var serial = new byte[10];
            Random.GetBytes(serial, 0, 4);
            serial[4] = (byte)(certificateIndex >> 8);
            serial[5] = (byte)certificateIndex;
            serial[6] = (byte)(compatRequestId >> 24);
            serial[7] = (byte)(compatRequestId >> 16);
            serial[8] = (byte)(compatRequestId >> 8);
            serial[9] = (byte)compatRequestId;
            return serial;
        }

        private static byte[] Ca20Bytes(int caVersion, Guid requestId)
        {
            var version = new[] { (byte)(caVersion >> 24), (byte)(caVersion >> 16), (byte)(caVersion >> 8), (byte)caVersion };
            return version.SkipWhile(b => b == 0).Concat(requestId.ToByteArray()).ToArray();
        }

        private static byte[] TrimLeadingZeros(byte[] serial)
        {
            int skip = 0;
            while (skip < serial.Length - 1 && serial[skip] == 0)
            {
                skip++;
            }

            return serial.Skip(skip).ToArray();
        }

        private static byte[] WithSignByte(byte[] serial)
        {
            return (serial[0] & 0x80) == 0 ? serial : new byte[] { 0 }.Concat(serial).ToArray();
        }
    }
}
