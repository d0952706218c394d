// Stand-in for the outside library Unity.Configuration (not available here): only the members the sources call.
using System;
using System.Configuration;

namespace Unity.Configuration
{
    public class UnityConfigurationSection : ConfigurationSection
    {
        public UnityContainerElementCollection Containers { get { throw new NotImplementedException(); } }
    }
}
