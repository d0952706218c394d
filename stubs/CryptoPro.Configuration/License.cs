// Stand-in for the licence check of the outside library CryptoPro.Configuration: no serial is ever valid, verification always refuses.
using System;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Проверка лицензии. Формат серийного номера и ключ проверки поставщика здесь недоступны,
    /// поэтому ни один номер не проходит проверку: ParseAndVerifyLicense отказывает исключением,
    /// TryParseAndVerifyLicense возвращает false, Quantity остается 0.
    /// </summary>
    public class License
    {
        public License()
        {
        }

        /// <summary>Число лицензий проверенного номера; проверка не проходит, поэтому 0.</summary>
        public int Quantity { get; private set; }

        /// <summary>Разбор и проверка номера; всегда отказывает.</summary>
        /// <exception cref="ArgumentException">Серийный номер не прошел проверку.</exception>
        public void ParseAndVerifyLicense(string serial, string licensee, ProductVersion version, ProductType type)
        {
            Guard.IsNotNullOrEmpty(serial, "serial");
            this.Quantity = 0;
            throw new ArgumentException(string.Format("Серийный номер \"{0}\" недействителен", serial), "serial");
        }

        /// <summary>Разбор и проверка номера без исключения; всегда false.</summary>
        public bool TryParseAndVerifyLicense(string serial, string licensee, ProductVersion version, ProductType type)
        {
            this.Quantity = 0;
            return false;
        }
    }
}
