namespace CertificateService.BusinessLogic
{
	using System;
	using System.Collections.Generic;
	using System.Data.Objects;
	using System.Linq;
	using CertificateService.BusinessEntities;
	using CryptoPro.Configuration;
	using CryptoPro.Configuration.Extensions;

	/// <summary>
	/// Validates a policy given as XML, then merges its templates, RDN identifiers and strings into
	/// the repository tables.
	/// </summary>
	public class PolicyTransaction : CertScript
	{
		/// <summary>
		/// Установка политики.
		/// </summary>
		/// <param name="policy">Политика.</param>
		public void Set(string policy)
		{
			// Validation parses the XML separately, so invalid input throws before any table is
			// touched.
			this.ValidatePolicy(policy);

			Pki pki = Pki.FromXml(policy);

			// Шаблоны
			IEnumerable<KeyValuePair<string, string>> templates =
				from t in pki.Templates
				select t.ToStringPair();

			ObjectQuery<PKITemplate> tq = this.Current.Repository.PKITemplate;
			tq.Merge(templates);

			// Идентификаторы
			IEnumerable<KeyValuePair<string, string>> rdns =
				from rdn in pki.Rdns
				select rdn.ToStringPair();

			ObjectQuery<PKIOid> rq = this.Current.Repository.PKIOid;
			rq.Merge(rdns);

			// Строки
			IEnumerable<KeyValuePair<string, string>> strings =
				from s in pki.Strings
				select s.ToStringPair();

			ObjectQuery<PKIString> sq = this.Current.Repository.PKIString;
			sq.Merge(strings);
		}

		/// <summary>
		/// Получение политики.
		/// </summary>
		/// <returns>Текущая политика.</returns>
		public string Get()
		{
			return this.Current.Repository.GetPki(false).ToXml();
		}

		/// <summary>
		/// Проверка новой политики на корректность введённых данных.
		/// </summary>
		/// <param name="policy">Новая политика.</param>
		private void ValidatePolicy(string policy)
		{
			Pki newPolicy = Pki.FromXml(policy);

			// Проверка новой политики на наличие неправильных идентификаторов полей.
			string[] identifiersRDN = (from rdn in newPolicy.Rdns
									   select rdn.Oid).OrderBy(x => x).ToArray();

			// Each RDN OID must start with arc 0 or 1 followed by 0-39, or with arc 2 followed by
			// any number, the arcs separated by dots.
			for (int i = 0; i < identifiersRDN.Length; i++)
			{
				bool matches = false;
				try
				{
					string pattern = @"\A(?:^(([0-1]\.(([0-9])|([1-3][0-9])))|(2\.[0-9]+))(\.[0-9]+)*$)\Z";
					var regex = new System.Text.RegularExpressions.Regex(
								pattern,
								System.Text.RegularExpressions.RegexOptions.IgnoreCase
								| System.Text.RegularExpressions.RegexOptions.Multiline);
					matches = regex.IsMatch(identifiersRDN[i]);

					if (matches == false)
					{
						var exceptionMsg = string.Format("Неверный формат идентификатора:{0} ", identifiersRDN[i]);
						throw new InvalidOperationException(exceptionMsg);
					}
				}
				catch (ArgumentException)
				{
					// Некорректная строка регулярного выражения.
				}
			}

			// Проверка новой политики на наличие двух одинаковых полей.
			for (int i = 1; i < identifiersRDN.Length; i++)
			{
				if (identifiersRDN[i - 1] == identifiersRDN[i])
				{
					var exceptionMsg = string.Format("Не допускается повторение значения идентификатора:{0}", identifiersRDN[i]);
					throw new InvalidOperationException(exceptionMsg);
				}
			}

			// Проверка новой политики на наличие пустых идентификаторов.
			PkiOidValue[] identifierRDN = (from rdn in newPolicy.Rdns
										   where rdn.Oid == string.Empty
										   select rdn).ToArray();

			if (identifierRDN.Count() > 0)
			{
				var exceptionMsg = string.Format("Не допускается пустое значение идентификатора:{0}", identifierRDN[0].Name);
				throw new InvalidOperationException(exceptionMsg);
			}

			// Проверка новой политики на наличие неправильных имен полей.

			string[] nameRDN = (from rdn in newPolicy.Rdns
								select rdn.Name).OrderBy(x => x).ToArray();

			// Names are also sorted, so adjacent equality finds duplicates.
			for (int i = 1; i < nameRDN.Length; i++)
			{
				if (nameRDN[i - 1] == nameRDN[i])
				{
					var exceptionMsg = string.Format("Не допускается повторение значения имени:{0}", nameRDN[i]);
					throw new InvalidOperationException(exceptionMsg);
				}
			}

			PkiOidValue[] emptyNameRDN = (from rdn in newPolicy.Rdns
								  where rdn.Name == string.Empty
								  select rdn).ToArray();

			if (emptyNameRDN.Count() > 0)
			{
				var exceptionMsg = string.Format("Не допускается пустое значение имени:{0}", emptyNameRDN[0].Oid);
				throw new InvalidOperationException(exceptionMsg);
			}


			// Проверка новой политики на наличие неправильных имен шаблонов.
			string[] nameTemplate = (from tmpl in newPolicy.Templates
									 select tmpl.Name).OrderBy(x => x).ToArray();

			for (int i = 1; i < nameTemplate.Length; i++)
			{
				if (nameTemplate[i - 1] == nameTemplate[i])
				{
					var exceptionMsg = string.Format("Не допускается повторение значения имени шаблона:{0}", nameTemplate[i]);
					throw new InvalidOperationException(exceptionMsg);
				}
			}

			// Проверка новой политики на наличие пустых идентификаторов шаблонов.
			PkiCertTemplate[] identifierTemplate = (from tmpl in newPolicy.Templates
													where tmpl.TemplateId == string.Empty
													select tmpl).ToArray();

			if (identifierTemplate.Count() > 0)
			{
				var exceptionMsg = string.Format("Не допускается пустое значение идентификатора шаблона:{0}", identifierTemplate[0].Name);
				throw new InvalidOperationException(exceptionMsg);
			}

			// Общая проверка шаблонов.
			System.Text.StringBuilder validationErrors = new System.Text.StringBuilder();

			// Every template error is collected and reported in one exception, rather than
			// stopping at the first.
			foreach (var template in newPolicy.Templates)
			{
				PkiCertTemplateValidationResult validationResult = template.Validate();
				if (validationResult.Status != PkiCertTemplateValidationError.NoError)
				{
					validationErrors.Append(validationResult.GetErrorMessage());
				}
			}

			if (validationErrors.Length > 0)
			{
				throw new InvalidOperationException(validationErrors.ToString());
			}
		}
	}
}
