namespace CertificateService.BusinessLogic
{
	using System.Data.Entity;

	/// <summary>
	/// Задание параметра конфигурации в БД.
	/// </summary>
    public class SetConfigEntryTransaction : CertScript
    {
		/// <summary>
		/// Установить заданное пользователем значение для свойства в текущей конфигурации.
		/// </summary>
		/// <param name="nodePath">Путь к узлу конфигурации, содержащий изменяемое свойство конфигурации ЦС.</param>
		/// <param name="entryName">Имя изменяемого свойства конфигурации.</param>
		/// <param name="entryValue">Задаваемое значение.</param>
	    public void Run(string nodePath, string entryName, object entryValue)
	    {
			// Only the configured source is edited, so the value applies to the stopped-authority
			// configuration. Commit makes the change persist.
			ConfigEntryNavigator navigator = new ConfigEntryNavigator(this.Current.Authority, string.Empty, ConfigEntrySource.Configured);
			navigator.SetPropertyValue(nodePath, entryName, entryValue);
			navigator.Commit();
	    }
    }
}
