/*
 * Reads and rewrites the certificate authority's binary security descriptor through the current
 * script context. Each rule-based method gets the current descriptor with Get, wraps it in
 * PkiServiceSecurity, applies one access-rule change, serializes the result back to binary form
 * and passes it to Set(byte[]). Set(byte[]) writes the descriptor first to the configured instance
 * settings and then to the context's current settings. Failures are logged through the logger's
 * permission pulse before being rethrown; failures while editing a rule are wrapped in an
 * InvalidOperationException that names the authority and the identity.
 */
namespace CertificateService.BusinessLogic
{
    using System;
    using System.Security.AccessControl;
    using CertificateService.BusinessEntities;
    using CertificateService.Security;

    public class CASecurityTransaction : CertScript
    {
        public byte[] Get()
        {
            return this.Current.Settings.GetSecurity();
        }

        public void Set(byte[] securityDescriptor)
        {
            try
            {
                this.SetSecurity(securityDescriptor);
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace, after the
                // failure has been logged.
                Logger.Instance.PulseCannotSetPermissions(ex.Message);
                throw;
            }
        }

        public void Set(PkiServiceAccessRule rule)
        {
            byte[] serverSecurity = this.Get();

            byte[] desiredSecurity;
            try
            {             
                var regSecurity = new PkiServiceSecurity(serverSecurity);
                regSecurity.SetAccessRule(rule);
                desiredSecurity = regSecurity.GetSecurityDescriptorBinaryForm();
            }
            catch (Exception ex)
            {
                Logger.Instance.PulseCannotSetPermissions(ex.Message);
                throw this.CreateException(rule.IdentityReference.Value, ex);
            }

            // This call is outside the try, so a write failure is logged again inside Set(byte[])
            // and surfaces unwrapped, not as the identity-specific exception.
            this.Set(desiredSecurity);
        }

        public void Remove(PkiServiceAccessRule rule)
        {
            byte[] security = this.Get();

            byte[] desiredSecurity;
            try
            {
                var regSecurity = new PkiServiceSecurity(security);
                regSecurity.RemoveAccessRule(rule);
                desiredSecurity = regSecurity.GetSecurityDescriptorBinaryForm();
            }
            catch (Exception ex)
            {
                Logger.Instance.PulseCannotSetPermissions(ex.Message);
                throw this.CreateException(rule.IdentityReference.Value, ex);
            }

            this.Set(desiredSecurity);
        }

        public void RemoveAll(PkiServiceAccessRule rule)
        {
            byte[] security = this.Get();

            byte[] desiredSecurity;
            try
            {
                var regSecurity = new PkiServiceSecurity(security);
                regSecurity.RemoveAccessRuleAll(rule);
                desiredSecurity = regSecurity.GetSecurityDescriptorBinaryForm();
            }
            catch (Exception ex)
            {
                Logger.Instance.PulseCannotSetPermissions(ex.Message);
                throw this.CreateException(rule.IdentityReference.Value, ex);
            }

            this.Set(desiredSecurity);
        }

        private void SetSecurity(byte[] securityDescriptor)
        {
            var authority = this.Current.Authority;
            // The Configured source addresses the parameters that are changed while the CA is
            // stopped, as opposed to Running.
            ConfigEntrySource configEntrySource = ConfigEntrySource.Configured;
            var configEntryNavigator = new ConfigEntryNavigator(authority, string.Empty, configEntrySource);
            var settings = Properties.InstanceSettings.GetSettings(configEntryNavigator);
            settings.SetSecurity(securityDescriptor);

            // Updating Current.Settings keeps later Get calls in step with the written descriptor;
            // it runs second, so a failed persisted write leaves it untouched.
            this.Current.Settings.SetSecurity(securityDescriptor);
        }

        /// <summary>
        /// Fills the message with the authority name and the rule's identity, then throws directly
        /// with the original exception as the inner exception.
        /// </summary>
        private InvalidOperationException CreateException(string identity, Exception innerException)
        {
            string msg = "Ошибка установки прав доступа к центру сертификации \"{0}\" для группы (или пользователя) \"{1}\"";
            var errorMessage = new System.Text.StringBuilder();
            errorMessage.AppendFormat(msg, this.Current.AuthorityName, identity);
            throw new InvalidOperationException(errorMessage.ToString(), innerException);
        }
    }
}
