namespace CertificateService.BusinessLogic
{
    using System;
    using Bipan;

	using CryptoPro.Native;
    using CryptoPro.Native.CertSrv;

	internal static class Translate
	{
		/// <summary>
		/// Возвращает серийный номер в ASN.1 формате
		/// </summary>
		/// <param name="serialNumber">
		/// Серийный номер в шестнадцатеричном формате
		/// </param>
		/// <returns>
		/// Серийный номер в ASN.1 формате
		/// </returns>
		public static byte[] ConvertSerialNumber(String serialNumber)
		{
			Guard.IsNotNullOrEmpty(serialNumber, "serialNumber");
            
            // The hex text is parsed as a big integer, so its byte layout follows
            // BigInt.ToByteArray. Null or empty input is rejected first.
            BigInt bigInt = BigInt.CreateFromHexadecimal(serialNumber);
            return bigInt.ToByteArray();
		}

	    /// <summary>
		/// Возвращает true, если указанный enum необходимо трактовать как request для подчиненного ЦС.
		/// </summary>
		/// <param name="from">
		/// Проверяемый enum.
		/// </param>
		/// <returns>
		/// True, если указанный enum необходимо трактовать как request для подчиненного ЦС.
		/// </returns>
		public static Boolean CheckTypeSubordinateCA(int from)
		{
		    // Subordinate types give true and root types give false. Any other value throws
		    // instead of guessing.
		    switch ((CATypeEnum)from)
			{
                case CATypeEnum.CATYPE_ENTERPRISE_SUBORDINATE:
                case CATypeEnum.CATYPE_STANDALONE_SUBORDINATE:
                    return true;
                case CATypeEnum.CATYPE_ENTERPRISE_ROOT:
                case CATypeEnum.CATYPE_STANDALONE_ROOT:
                    return false;
				default:
					throw new ArgumentOutOfRangeException("from");
			}
		}
    }
}
