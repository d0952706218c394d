// Stand-in for the outside library CryptoPro.Shared (not available here): only the members the sources call.
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CryptoPro.Shared
{
    public static class Computer
    {
        /// <summary>
        /// The DNS name of this computer with its domain ("ca01.example.org"): host name plus the
        /// domain the network configuration gives, else the name the resolver returns for the
        /// host, else the bare host name.
        /// </summary>
        public static string FullyQualifiedDnsName
        {
            get
            {
                string host = Dns.GetHostName();
                string domain = null;
                try
                {
                    domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (NetworkInformationException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (NotImplementedException)
                {
                }

                // Linux reports a missing NIS domain as "(none)".
                if (string.IsNullOrEmpty(domain) || domain == "(none)")
                {
                    domain = null;
                }

                if (host.IndexOf('.') < 0 && domain != null)
                {
                    return host + "." + domain.TrimStart('.');
                }

                if (host.IndexOf('.') < 0)
                {
                    try
                    {
                        string resolved = Dns.GetHostEntry(host).HostName;
                        if (!string.IsNullOrEmpty(resolved) && resolved.StartsWith(host + ".", StringComparison.OrdinalIgnoreCase))
                        {
                            return resolved;
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }

                return host;
            }
        }
    }
}
