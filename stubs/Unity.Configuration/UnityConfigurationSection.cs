// Stand-in for Unity's configuration section (Unity.Configuration, not served here): reads the "unity" section's
// containers and their named type registrations; the container itself is the NuGet package Unity.
using System.Configuration;
using System.Xml;

namespace Unity.Configuration
{
    /// <summary>
    /// &lt;unity&gt;&lt;container [name=".."]&gt;&lt;register type=".." mapTo=".." [name=".."] /&gt;&lt;/container&gt;&lt;/unity&gt;,
    /// type names assembly-qualified.
    /// </summary>
    public class UnityConfigurationSection : ConfigurationSection
    {
        private readonly UnityContainerElementCollection containers = new UnityContainerElementCollection();

        public UnityContainerElementCollection Containers
        {
            get { return this.containers; }
        }

        protected override void DeserializeSection(XmlReader reader)
        {
            var document = new XmlDocument();
            document.Load(reader);
            foreach (XmlElement container in document.DocumentElement.SelectNodes("descendant::container"))
            {
                var element = new UnityContainerElement(container.GetAttribute("name"));
                foreach (XmlElement register in container.SelectNodes("register"))
                {
                    element.Add(register.GetAttribute("type"), register.GetAttribute("mapTo"), register.GetAttribute("name"));
                }

                this.containers.Add(element);
            }
        }
    }
}
