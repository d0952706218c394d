// Stand-in for the outside library CryptoPro.CertEncode (not available here): chain building with a time limit.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CryptoPro.CertEncode
{
    public static class X509Certificate2ExBuild
    {
        /// <summary>
        /// Builds the certificate's chain in the machine context; false when the chain is not
        /// valid or was not built within the timeout (then chain is null).
        /// </summary>
        public static bool TryBuild(X509Certificate2 certificate, TimeSpan timeout, out X509Chain chain)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            var built = new X509Chain(true);
            Task<bool> build = Task.Run(() => built.Build(certificate));
            if (!build.Wait(timeout))
            {
                chain = null;
                return false;
            }

            chain = built;
            return build.Result;
        }
    }
}
