// Stand-in for the outside library CryptoPro.CertEncode (not available here): only the members the sources call.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.CertEncode
{
    public static class X509StoreUtility
    {
        public static IEnumerable<X509Crl> RetrieveCrlsFromStore(X509Store store) { throw new NotImplementedException(); }
        public static X509Store TryOpenPkcs7Store(byte[] encoded) { throw new NotImplementedException(); }
        public static X509Store TryOpenSerializedStore(byte[] encoded) { throw new NotImplementedException(); }
    }
}
