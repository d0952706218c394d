// Stand-in for the outside library CryptoPro.Configuration (not available here): the base of the built-in policy modules (name, description, version; Initialize and VerifyRequest to override).
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public abstract class DefaultPolicyAndManageModule : IPolicyModule
    {
        protected DefaultPolicyAndManageModule(string name, string description, string version)
        {
            Guard.IsNotNullOrEmpty(name, "name");
            this.Name = name;
            this.Description = description ?? string.Empty;
            this.Version = version;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Version { get; private set; }

        /// <summary>Модуль без настроек ничего не читает.</summary>
        public virtual void Initialize(IConfigEntryNavigator navigator, Pki pkiPolicy)
        {
        }

        /// <summary>Модуль без проверок не возражает против выпуска.</summary>
        public virtual VerifyRequestDisposition VerifyRequest(IServerPolicy sp, bool newRequest)
        {
            return VerifyRequestDisposition.Issue;
        }

        public virtual void Shutdown()
        {
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
