// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
using System;
using System.Globalization;
using System.Text;

namespace CryptoPro.Configuration
{
    /// <summary>
    /// The CA name in the form Microsoft Certificate Services uses for file names, directory
    /// objects and URL substitution (%3): every character outside printable ASCII, and every
    /// character that a file name, a directory name or a URL treats specially, is written as "!"
    /// followed by its UTF-16 code in four lower-case hex digits ("Ivan's CA" -> "Ivan!0027s CA").
    /// </summary>
    public class SanitizedName
    {
        private const string EscapedCharacters = "!\"#%&'()*+,/:;<=>?\\|";

        private readonly string value;

        public SanitizedName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            this.value = Sanitize(name);
        }

        public override string ToString()
        {
            return this.value;
        }

        internal static string Sanitize(string name)
        {
            var builder = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c < 0x20 || c > 0x7E || EscapedCharacters.IndexOf(c) >= 0)
                {
                    builder.Append('!').Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }
    }
}
