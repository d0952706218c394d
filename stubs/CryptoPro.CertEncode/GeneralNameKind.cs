// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
namespace CryptoPro.CertEncode
{
    /// <summary>
    /// The GeneralName CHOICE of RFC 5280 (4.2.1.6); each value is the context tag of its
    /// alternative.
    /// </summary>
    public enum GeneralNameKind
    {
        OtherName = 0,
        Rfc822Name = 1,
        DnsName = 2,
        X400Address = 3,
        DirectoryName = 4,
        EdiPartyName = 5,
        UniformResourceIdentifier = 6,
        IPAddress = 7,
        RegisteredId = 8,
    }
}
