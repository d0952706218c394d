/*
 * Registers a CA license. A non-empty serial is first parsed and verified with the company through
 * License. It is then rejected if the stored license list already contains it, compared without
 * regard to case, and otherwise appended and saved. Because verification runs first, an invalid
 * license fails before the stored state is read.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Linq;
    using CryptoPro.Configuration;
    using CryptoPro.Native;
    

    /// <summary>
    /// Проверяет лицензию на СЦ и сохраняет ее в пропертях
    /// </summary>
    [System.CLSCompliant(false)]
    public class NewCASerialTransaction
    {
        public static void Run(string serial, string company)
        {
            Guard.IsNotNullOrEmpty(serial, "serial");

            var license = new License();
            license.ParseAndVerifyLicense(
                serial,
                company,
                ProductVersion.Undefined,
                ProductType.Undefined);

            var state = new PkiServiceState();
            var hasSerial = state.CALicenseList.Any(x => String.Equals(x.Serial, serial, StringComparison.OrdinalIgnoreCase));
            if (hasSerial)
            {
                // The duplicate serial is passed as the exception's actual value.
                throw new ArgumentOutOfRangeException("serial", serial, "Серийный номер уже установлен");
            }

            state.CALicenseList.Add(new PkiServiceState.CALicensePair(serial, company));
            state.SaveChanges();
        }
    }
}
