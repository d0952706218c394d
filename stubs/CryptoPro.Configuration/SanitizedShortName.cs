// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Globalization;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// The sanitized CA name cut to fit a directory object name (Microsoft's "sanitized short
    /// name"): a sanitized name longer than 57 characters keeps its first 51 (never splitting a
    /// "!xxxx" escape) followed by "-" and five decimal digits of a hash of the whole sanitized
    /// name; shorter names are left as they are.
    /// </summary>
    public class SanitizedShortName
    {
        private const int MaxLength = 57;
        private const int KeptLength = 51;

        private readonly string value;

        public SanitizedShortName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            string sanitized = SanitizedName.Sanitize(name);
            if (sanitized.Length <= MaxLength)
            {
                this.value = sanitized;
                return;
            }

            int cut = KeptLength;
            int escape = sanitized.LastIndexOf('!', cut - 1, Math.Min(cut, 5));
            if (escape >= 0 && escape + 5 > cut)
            {
                cut = escape;
            }

            this.value = sanitized.Substring(0, cut) + "-" + (Hash(sanitized) % 100000).ToString("D5", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return this.value;
        }

        // FNV-1a over the UTF-16 code units: the same text always gives the same suffix.
        private static uint Hash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }

            return hash;
        }
    }
}
