using System;

namespace CertificateService.BusinessEntitiesCommon
{
    /// <summary>
    /// Bits of the int column Extension.ExtensionSettings. The origin of an extension lives in
    /// bits 16-19 (0xF0000) and is read back as CryptoPro.Configuration.ExtensionOrigin, so
    /// Request is EXTENSION_ORIGIN_REQUEST, the same value as ExtensionOrigin.Request.
    /// </summary>
    [Flags]
    public enum ExtensionSettings
    {
        Request = (int)CryptoPro.Configuration.ExtensionOrigin.Request,
    }
}
