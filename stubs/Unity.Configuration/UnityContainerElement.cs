// Stand-in for Unity's configuration section (Unity.Configuration, not served here): one configured container.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Unity.Configuration
{
    /// <summary>
    /// Unlike Unity's own configuration, registers only type, mapTo and name, via Type.GetType: no
    /// aliases, lifetimes or injection members.
    /// </summary>
    public class UnityContainerElement : ConfigurationElement
    {
        private readonly List<string[]> registrations = new List<string[]>();

        public UnityContainerElement(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public void Configure(IUnityContainer container)
        {
            foreach (string[] registration in this.registrations)
            {
                Type from = Type.GetType(registration[0], true);
                Type to = string.IsNullOrEmpty(registration[1]) ? from : Type.GetType(registration[1], true);
                container.RegisterType(from, to, string.IsNullOrEmpty(registration[2]) ? null : registration[2], null);
            }
        }

        internal void Add(string type, string mapTo, string name)
        {
            this.registrations.Add(new[] { type, mapTo, name });
        }
    }
}
