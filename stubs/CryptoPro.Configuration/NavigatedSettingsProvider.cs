// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Settings provider over an ISettingsNavigator kept in the settings' Context["Navigator"]
    /// (see SettingsNavigatorExtensions.SetNavigator): each setting is the value of the same name
    /// at the navigator's node; an absent value takes the [DefaultSettingValue]. StringCollection
    /// settings are stored as string[].
    /// </summary>
    public class NavigatedSettingsProvider : SettingsProvider
    {
        private const string ProviderName = "NavigatedSettingsProvider";

        private string applicationName = ProviderName;

        public override string ApplicationName
        {
            get { return this.applicationName; }
            set { this.applicationName = value; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(string.IsNullOrEmpty(name) ? ProviderName : name, config ?? new NameValueCollection());
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            ISettingsNavigator navigator = GetNavigator(context);
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                object stored = navigator != null ? navigator.GetValue(property.Name) : null;
                value.PropertyValue = stored != null
                    ? ConvertTo(stored, property.PropertyType, property.Name)
                    : GetDefault(property);
                value.IsDirty = false;
                values.Add(value);
            }

            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            ISettingsNavigator navigator = GetNavigator(context);
            if (navigator == null)
            {
                throw new InvalidOperationException("Навигатор настроек не задан");
            }

            bool changed = false;
            foreach (SettingsPropertyValue value in collection)
            {
                if (!value.IsDirty)
                {
                    continue;
                }

                navigator.SetValue(value.Name, ToStored(value.PropertyValue));
                value.IsDirty = false;
                changed = true;
            }

            if (changed)
            {
                navigator.Commit();
            }
        }

        private static ISettingsNavigator GetNavigator(SettingsContext context)
        {
            return context == null ? null : context[SettingsNavigatorExtensions.ContextKey] as ISettingsNavigator;
        }

        /// <summary>
        /// The form a value takes in the tree: collections of strings become string[].
        /// </summary>
        private static object ToStored(object value)
        {
            var collection = value as StringCollection;
            if (collection != null)
            {
                var array = new string[collection.Count];
                collection.CopyTo(array, 0);
                return array;
            }

            return value;
        }

        /// <summary>
        /// The [DefaultSettingValue] of the setting: plain text for string, XML for a
        /// StringCollection, the invariant text form for everything else.
        /// </summary>
        private static object GetDefault(SettingsProperty property)
        {
            Type type = property.PropertyType;
            var text = property.DefaultValue as string;
            if (text == null)
            {
                return property.DefaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            }

            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(StringCollection) || type == typeof(string[]))
            {
                var items = new string[0];
                if (text.Trim().Length != 0)
                {
                    var serializer = new XmlSerializer(typeof(string[]));
                    using (var reader = new StringReader(text))
                    {
                        items = (string[])serializer.Deserialize(reader);
                    }
                }

                return ConvertTo(items, type, property.Name);
            }

            if (type.IsValueType && text.Length == 0)
            {
                return Activator.CreateInstance(type);
            }

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        /// <summary>
        /// Converts a value read from the tree to the type the setting is declared with.
        /// </summary>
        internal static object ConvertTo(object value, Type type, string name)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            try
            {
                if (type == typeof(StringCollection))
                {
                    var result = new StringCollection();
                    result.AddRange(ToStrings(value));
                    return result;
                }

                if (type == typeof(string[]))
                {
                    return ToStrings(value);
                }

                if (type == typeof(string))
                {
                    var array = value as string[];
                    return array != null ? string.Join("\n", array) : Convert.ToString(value, CultureInfo.InvariantCulture);
                }

                if (type == typeof(bool))
                {
                    var text = value as string;
                    if (text != null)
                    {
                        int number;
                        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                            ? number != 0
                            : bool.Parse(text);
                    }

                    return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
                }

                if (type.IsEnum)
                {
                    var text = value as string;
                    return text != null
                        ? Enum.Parse(type, text, true)
                        : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }

                if (value is string)
                {
                    return TypeDescriptor.GetConverter(type).ConvertFromInvariantString((string)value);
                }

                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                if (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException || ex is NotSupportedException)
                {
                    throw new ConfigurationErrorsException(
                        string.Format(CultureInfo.InvariantCulture, "Значение параметра \"{0}\" ({1}) не приводится к типу {2}", name, value.GetType().Name, type.Name),
                        ex);
                }

                throw;
            }
        }

        private static string[] ToStrings(object value)
        {
            var text = value as string;
            if (text != null)
            {
                return text.Length == 0 ? new string[0] : new[] { text };
            }

            var enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                return enumerable.Cast<object>().Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray();
            }

            return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
        }
    }
}
