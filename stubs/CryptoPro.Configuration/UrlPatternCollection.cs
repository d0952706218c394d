// Stand-in for the outside library CryptoPro.Configuration (not available here): publication URL patterns ("flags:url") grouped by their flags.
using System.Collections.Specialized;
using System.Globalization;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// Шаблоны URL вида "флаги:URL" (флаги - десятичное число, биты UrlPrefix), например
    /// "6:http://pki/cdp/%3%8%9.crl". Шаблон без префикса флагов не входит ни в одну группу.
    /// </summary>
    public class UrlPatternCollection : StringCollection
    {
        public UrlPatternCollection()
        {
        }

        public UrlPatternCollection(StringCollection patterns)
        {
            this.AddRange(patterns);
        }

        public void AddRange(StringCollection values)
        {
            if (values == null)
            {
                return;
            }

            foreach (string value in values)
            {
                this.Add(value);
            }
        }

        /// <summary>URL (без префикса) тех шаблонов, флаги которых содержат бит prefix.</summary>
        public StringCollection this[UrlPrefix prefix]
        {
            get
            {
                var result = new StringCollection();
                foreach (string pattern in this)
                {
                    int flags;
                    string url = Split(pattern, out flags);
                    if (flags >= 0 && (flags & (int)prefix) != 0)
                    {
                        result.Add(url);
                    }
                }

                return result;
            }
        }

        /// <summary>Отделяет префикс флагов; flags = -1, если префикса нет.</summary>
        internal static string Split(string pattern, out int flags)
        {
            flags = -1;
            if (pattern == null)
            {
                return string.Empty;
            }

            int colon = pattern.IndexOf(':');
            int value;
            if (colon > 0 && int.TryParse(pattern.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                flags = value;
                return pattern.Substring(colon + 1);
            }

            return pattern;
        }
    }
}
