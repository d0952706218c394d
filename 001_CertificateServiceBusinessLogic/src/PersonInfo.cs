using System;
#if !CORESERVICE
using System.EnterpriseServices;
#endif
using System.Runtime.InteropServices;
using CryptoPro.ComTypes;

namespace CertificateService.BusinessLogic
{
    /// <summary>
    /// Information about a person.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
	public class PersonInfo : IPersonInfo
	{
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="accountName">The name of the person (e.g. "user@domain")</param>
        /// <param name="status">Status of this person.</param>
        public PersonInfo(string accountName,
			PersonStatus status) 
		{
            AccountName = accountName;
            PersonStatus = status;
			Description = "Администратор ЦС";
		}

        /// <summary>
        /// Misc information about user.
        /// </summary>
        public string AccountName { get; private set; }

        /// <summary>
        /// Misc information about user.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Misc information about user.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Person status.
        /// </summary>
        public PersonStatus PersonStatus { get; private set; }
	}
}
