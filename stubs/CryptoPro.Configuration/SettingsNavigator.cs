// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Collections.Generic;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// A settings node named by a store and a path. The stand-in has no machine-wide store, so a
    /// node starts empty and keeps what is written to it in memory for the life of the object;
    /// with empty names (NullSettingsNavigator) every setting takes its default.
    /// </summary>
    public class SettingsNavigator : ISettingsNavigator
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public SettingsNavigator(string store, string path)
        {
            this.Store = store ?? string.Empty;
            this.Path = path ?? string.Empty;
        }

        public string Store { get; private set; }

        public string Path { get; private set; }

        public virtual object GetValue(string name)
        {
            object value;
            return this.values.TryGetValue(name ?? string.Empty, out value) ? value : null;
        }

        public virtual void SetValue(string name, object value)
        {
            if (value == null)
            {
                this.values.Remove(name ?? string.Empty);
            }
            else
            {
                this.values[name ?? string.Empty] = value;
            }
        }

        public virtual void Commit()
        {
        }
    }
}
