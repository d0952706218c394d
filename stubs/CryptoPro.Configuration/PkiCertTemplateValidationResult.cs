// Stand-in for the outside library CryptoPro.Configuration (not available here): the outcome of checking a certificate template, with its message.
using System.Globalization;

namespace CryptoPro.Configuration
{
    public class PkiCertTemplateValidationResult
    {
        private readonly string templateName;

        private readonly string detail;

        public PkiCertTemplateValidationResult(string templateName, PkiCertTemplateValidationError status, string detail)
        {
            this.templateName = templateName;
            this.Status = status;
            this.detail = detail;
        }

        public PkiCertTemplateValidationError Status { get; private set; }

        public string GetErrorMessage()
        {
            return this.Status == PkiCertTemplateValidationError.NoError
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, "Шаблон \"{0}\": {1}. ", this.templateName, this.detail);
        }
    }
}
