using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CryptoPro.Configuration;

namespace CertificateService.BusinessLogic
{
	/// <summary>
	/// Разрешает или запрещает добавление расширений X.509 в сертификат
	/// </summary>
	public class ExtensionsAllowingPolicy : DefaultPolicyAndManageModule
	{
		/// <summary>
		/// Name and description go to the base module for logs.
		/// </summary>
		private const string PN = "Модуль политики Примерсофт для расширений X.509";
		private const string PD = "Разрешает или запрещает добавление расширений X.509 в сертификате.";

		/// <summary>
		/// Конструктор
		/// </summary>
		public ExtensionsAllowingPolicy()
			: base(PN, PD, Utility.ProductVersion)
		{
		}

		/// <summary>
		/// Список расширений, которые разрешено переносить в сертификат
		/// </summary>
		private StringCollection EnableExtensionList { get; set; }

		/// <summary>
		/// Список расширений, которые запрещено переносить в сертификат
		/// </summary>
		private StringCollection DisableExtensionList { get; set; }

		/// <summary>
		/// Метод, вызываемый при начальной инициализации модуля
		/// </summary>
		/// <param name="navigator">Объект доступа к конфигурации модуля политики</param>
		/// <param name="pkiPolicy">Информация о модуле политики</param>
		public override void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
		{
			var settings = Properties.DefaultPoliciesSettings.GetSettings(navigator);

			// These lists come straight from settings; a null list would throw in the Contains
			// calls below.
			this.EnableExtensionList  = settings.EnableRequestExtensionList;
			this.DisableExtensionList = settings.DisableExtensionList;

            // исключаем расширения CDP и AIA из списка включаемых расширений
            if (this.EnableExtensionList.Contains("2.5.29.31"))
            {
                // Removal changes the settings collection itself, not a copy made in this module.
                this.EnableExtensionList.Remove("2.5.29.31");
            }
            if (this.EnableExtensionList.Contains("1.3.6.1.5.5.7.1.1"))
            {
                this.EnableExtensionList.Remove("1.3.6.1.5.5.7.1.1");
            }
		}

		/// <summary>
		/// Проверка запроса
		/// </summary>
		/// <param name="sp">Объект интерфейса доступа к запросу</param>
		/// <param name="newRequest">Флаг, указывающий, представлен ли запрос впервые</param>
		/// <returns>Код возврата VerifyRequest</returns>
		public override VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
		{
			// Enabling runs first and disabling second, so an OID in both lists ends up disabled.
			foreach (string extension in EnableExtensionList)
			{
				X509Extension ext = sp.GetCertificateExtension(extension);
				if (ext != null)
				{
					// State is changed only for extensions present in the request; listed OIDs
					// that are absent are skipped silently.
					sp.SetCertificateExtensionState(ext.Oid.Value, ext.Critical, true);

					{
						string messageTemplate = "Включено расширение \"{0}\" запроса {1}.";
						object reqid = sp.GetRequestProperty("RequestID");
						string extensionOid = ext.Oid.Value;
						string formattedMessage = String.Format(
							CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid);

						Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
					}

				}
			}

			foreach (string extension in this.DisableExtensionList)
			{
				X509Extension ext = sp.GetCertificateExtension(extension);
				if (ext != null)
				{
					sp.SetCertificateExtensionState(ext.Oid.Value, ext.Critical, false);

					{
						string messageTemplate = "Отключено расширение \"{0}\" запроса {1}.";
						object reqid = sp.GetRequestProperty("RequestID");
						string extensionOid = ext.Oid.Value;
						string formattedMessage = String.Format(
							CultureInfo.CurrentCulture, messageTemplate, extensionOid, reqid);

						Logger.Instance.PulsePolicyLogMessage(this.Description, formattedMessage);
					}
				}
			}

			return VerifyRequestDisposition.Issue;
		}
	}
}
