// Stand-in for the outside library Unity.Configuration (not available here): only the members the sources call.
using System;
using System.Configuration;

namespace Unity.Configuration
{
    public class UnityContainerElement : ConfigurationElement
    {
        public void Configure(IUnityContainer container) { throw new NotImplementedException(); }
    }
}
