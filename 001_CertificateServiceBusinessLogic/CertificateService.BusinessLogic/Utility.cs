using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using CertificateService.BusinessEntities;

namespace CertificateService.BusinessLogic
{
    public static class Utility
    {
        /// <summary>
        /// appSettings key that may name the certutil2 program; a relative path is taken from the
        /// application's base directory.
        /// </summary>
        public const string Certutil2SettingName = "Certutil2Path";

        private const string Certutil2FileName = "certutil2.exe";

        private static readonly string productVersion = typeof(Utility).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Path of the certutil2 program that the CRL publication tasks run: the appSettings value
        /// "Certutil2Path" when set, otherwise certutil2.exe beside this assembly.
        /// </summary>
        public static string Certutil2
        {
            get
            {
                string configured = ConfigurationManager.AppSettings[Certutil2SettingName];
                if (!string.IsNullOrEmpty(configured))
                {
                    string path = Environment.ExpandEnvironmentVariables(configured);
                    if (!Path.IsPathRooted(path))
                    {
                        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                    }

                    return Path.GetFullPath(path);
                }

                string folder = Path.GetDirectoryName(typeof(Utility).Assembly.Location);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = AppDomain.CurrentDomain.BaseDirectory;
                }

                return Path.Combine(folder, Certutil2FileName);
            }
        }

        /// <summary>
        /// The exception thrown for a request id that is neither an unsigned number nor a Guid,
        /// and by GetRequestStatusTransaction for an id naming no request of the authority.
        /// </summary>
        public static Exception CreateInvalidRequestIdException(string requestId)
        {
            string message = string.Format(
                CultureInfo.CurrentCulture,
                "Неверный идентификатор запроса \"{0}\": ожидается номер или GUID запроса этого ЦС.",
                requestId);
            return new ArgumentException(message, "requestId");
        }

        /// <summary>
        /// Text for Request.DispositionMessage: the prefix, " - ", then the messages of the
        /// exception and of the exceptions inside it, outermost first, each once, joined by "; ".
        /// Only the prefix when there is no message.
        /// </summary>
        public static string ExtractExceptionMessage(string prefix, Exception exception)
        {
            var messages = new List<string>();
            CollectMessages(exception, messages);

            string text = string.Join("; ", messages.ToArray());
            if (string.IsNullOrEmpty(prefix))
            {
                return text;
            }

            return text.Length == 0 ? prefix : string.Format(CultureInfo.InvariantCulture, "{0} - {1}", prefix, text);
        }

        /// <summary>
        /// Reads request attributes written one per line as "name:value" (lines end with "\n" or
        /// "\r\n"). The name ends at the first colon, so a value may hold colons; name and value
        /// are trimmed, and blank lines are skipped. Null or empty text gives no attributes. A line
        /// without a colon, or with an empty name, throws ArgumentException.
        /// </summary>
        public static IEnumerable<Attrib> ParseSubmitRequestAttributes(string attributes)
        {
            var result = new List<Attrib>();
            if (string.IsNullOrEmpty(attributes))
            {
                return result;
            }

            string[] lines = attributes.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                string name = colon < 0 ? string.Empty : line.Substring(0, colon).Trim();
                if (name.Length == 0)
                {
                    string message = string.Format(
                        CultureInfo.CurrentCulture,
                        "Неверный формат атрибута запроса \"{0}\": ожидается имя:значение.",
                        line);
                    throw new ArgumentException(message, "attributes");
                }

                result.Add(new Attrib
                {
                    AttributeName = name,
                    AttributeValue = line.Substring(colon + 1).Trim()
                });
            }

            return result;
        }

        /// <summary>
        /// The version of this assembly ("1.0.0.0"); policy modules report it as theirs.
        /// </summary>
        public static string ProductVersion
        {
            get { return productVersion; }
        }

        private static void CollectMessages(Exception exception, List<string> messages)
        {
            if (exception == null)
            {
                return;
            }

            // An AggregateException only says that errors occurred, and a
            // TargetInvocationException only wraps the real failure: their inner exceptions speak
            // for them.
            var aggregate = exception as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count > 0)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    CollectMessages(inner, messages);
                }

                return;
            }

            if (exception is TargetInvocationException && exception.InnerException != null)
            {
                CollectMessages(exception.InnerException, messages);
                return;
            }

            string message = exception.Message == null ? string.Empty : exception.Message.Trim();
            if (message.Length != 0 && !messages.Contains(message))
            {
                messages.Add(message);
            }

            CollectMessages(exception.InnerException, messages);
        }
    }
}
