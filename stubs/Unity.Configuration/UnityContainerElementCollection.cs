// Stand-in for Unity's configuration section (Unity.Configuration, not served here): the configured containers.
using System.Configuration;

namespace Unity.Configuration
{
    public class UnityContainerElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// The container without a name.
        /// </summary>
        public UnityContainerElement Default
        {
            get { return (UnityContainerElement)this.BaseGet(string.Empty); }
        }

        internal void Add(UnityContainerElement element)
        {
            this.BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UnityContainerElement(string.Empty);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((UnityContainerElement)element).Name;
        }
    }
}
