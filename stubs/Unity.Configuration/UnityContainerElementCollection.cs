// Stand-in for the outside library Unity.Configuration (not available here): only the members the sources call.
using System;
using System.Configuration;

namespace Unity.Configuration
{
    public class UnityContainerElementCollection : ConfigurationElementCollection
    {
        public UnityContainerElement Default { get { throw new NotImplementedException(); } }
        protected override ConfigurationElement CreateNewElement() { throw new NotImplementedException(); }
        protected override object GetElementKey(ConfigurationElement element) { throw new NotImplementedException(); }
    }
}
