// Stand-in for the outside library CryptoPro.CertEncode (not available here): the Microsoft request client info attribute (1.3.6.1.4.1.311.21.20).
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace CryptoPro.CertEncode
{
    /// <summary>
    /// RequestClientInfo ::= SEQUENCE { clientId INTEGER, machineName UTF8String, userName
    /// UTF8String, processName UTF8String }.
    /// </summary>
    public class RequestClientInfoAttributeObject
    {
        public RequestClientInfoAttributeObject(AsnEncodedData encodedData)
        {
            Asn1Sequence info = Der.DecodeSequence(encodedData.RawData);
            this.MachineName = info.Count > 1 ? Der.GetString(info[1]) : null;
        }

        public string MachineName { get; private set; }
    }
}
