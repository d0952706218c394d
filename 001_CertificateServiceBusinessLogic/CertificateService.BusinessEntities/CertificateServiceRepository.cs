/*
 * An Entity Framework ObjectContext with sixteen entity sets. Each set is created on first access
 * and then cached in its field. AddTo helpers register new entities under the matching set name.
 * Both constructors pass ContainerName as the default container, so the short set names used below
 * resolve inside it. Added, changed or deleted entities stay pending in this context until the
 * caller calls SaveChanges.
 */
namespace CertificateService.BusinessEntities
{
    using System.Data.Objects;

    /// <summary>
    /// The entity context of the certificate service: one entity set per table. The default
    /// constructor uses the connection string named CertificateServiceRepository (the in-memory
    /// store of that name when the configuration has none).
    /// </summary>
    public class CertificateServiceRepository : ObjectContext
    {
        /// <summary>
        /// Used both as the configured connection-string name in the parameterless constructor and
        /// as the default container name, so renaming it changes both lookups.
        /// </summary>
        public const string ContainerName = "CertificateServiceRepository";

        /// <summary>
        /// Each field stays null until its property is first read. The property then creates the
        /// set and returns that same instance on every later read.
        /// </summary>
        private ObjectSet<Attrib> attributesSet;
        private ObjectSet<Authority> authoritiesSet;
        private ObjectSet<AuthorityName> authorityNamesSet;
        private ObjectSet<AuthPerson> authPersonsSet;
        private ObjectSet<Crl> crlsSet;
        private ObjectSet<Extension> extensionsSet;
        private ObjectSet<Name> namesSet;
        private ObjectSet<PKIOid> pkiOidSet;
        private ObjectSet<PKIString> pkiStringSet;
        private ObjectSet<PKITemplate> pkiTemplateSet;
        private ObjectSet<PubKey> publicKeysSet;
        private ObjectSet<RegAuthority> regAuthoritiesSet;
        private ObjectSet<ReqDisposition> reqDispositionsSet;
        private ObjectSet<Request> requestsSet;
        private ObjectSet<RevReason> revReasonsSet;
        private ObjectSet<SigningCert> signingCertsSet;

        /// <summary>
        /// The "name=" prefix makes Entity Framework read the connection string of that name from
        /// the application configuration instead of treating the text as a connection string.
        /// </summary>
        public CertificateServiceRepository()
            : base("name=" + ContainerName, ContainerName)
        {
        }

        /// <summary>
        /// The caller's connection string is passed through unchanged; only the container name is
        /// fixed.
        /// </summary>
        public CertificateServiceRepository(string connectionString)
            : base(connectionString, ContainerName)
        {
        }

        public ObjectSet<Attrib> Attributes
        {
            get { return this.attributesSet ?? (this.attributesSet = this.CreateObjectSet<Attrib>("Attributes")); }
        }

        public ObjectSet<Authority> Authorities
        {
            get { return this.authoritiesSet ?? (this.authoritiesSet = this.CreateObjectSet<Authority>("Authorities")); }
        }

        public ObjectSet<AuthorityName> AuthorityNames
        {
            get { return this.authorityNamesSet ?? (this.authorityNamesSet = this.CreateObjectSet<AuthorityName>("AuthorityNames")); }
        }

        public ObjectSet<AuthPerson> AuthPersons
        {
            get { return this.authPersonsSet ?? (this.authPersonsSet = this.CreateObjectSet<AuthPerson>("AuthPersons")); }
        }

        public ObjectSet<Crl> Crls
        {
            get { return this.crlsSet ?? (this.crlsSet = this.CreateObjectSet<Crl>("Crls")); }
        }

        public ObjectSet<Extension> Extensions
        {
            get { return this.extensionsSet ?? (this.extensionsSet = this.CreateObjectSet<Extension>("Extensions")); }
        }

        public ObjectSet<Name> Names
        {
            get { return this.namesSet ?? (this.namesSet = this.CreateObjectSet<Name>("Names")); }
        }

        /// <summary>
        /// These three set names equal their type names, which Merge relies on when it falls back
        /// to typeof(T).Name for a query that is not an ObjectSet.
        /// </summary>
        public ObjectSet<PKIOid> PKIOid
        {
            get { return this.pkiOidSet ?? (this.pkiOidSet = this.CreateObjectSet<PKIOid>("PKIOid")); }
        }

        public ObjectSet<PKIString> PKIString
        {
            get { return this.pkiStringSet ?? (this.pkiStringSet = this.CreateObjectSet<PKIString>("PKIString")); }
        }

        public ObjectSet<PKITemplate> PKITemplate
        {
            get { return this.pkiTemplateSet ?? (this.pkiTemplateSet = this.CreateObjectSet<PKITemplate>("PKITemplate")); }
        }

        /// <summary>
        /// The set name PublicKeys differs from the type name PubKey. Code that adds PubKey rows
        /// must use AddToPublicKeys or this set name, not the type name.
        /// </summary>
        public ObjectSet<PubKey> PublicKeys
        {
            get { return this.publicKeysSet ?? (this.publicKeysSet = this.CreateObjectSet<PubKey>("PublicKeys")); }
        }

        public ObjectSet<RegAuthority> RegAuthorities
        {
            get { return this.regAuthoritiesSet ?? (this.regAuthoritiesSet = this.CreateObjectSet<RegAuthority>("RegAuthorities")); }
        }

        public ObjectSet<ReqDisposition> ReqDispositions
        {
            get { return this.reqDispositionsSet ?? (this.reqDispositionsSet = this.CreateObjectSet<ReqDisposition>("ReqDispositions")); }
        }

        public ObjectSet<Request> Requests
        {
            get { return this.requestsSet ?? (this.requestsSet = this.CreateObjectSet<Request>("Requests")); }
        }

        public ObjectSet<RevReason> RevReasons
        {
            get { return this.revReasonsSet ?? (this.revReasonsSet = this.CreateObjectSet<RevReason>("RevReasons")); }
        }

        public ObjectSet<SigningCert> SigningCerts
        {
            get { return this.signingCertsSet ?? (this.signingCertsSet = this.CreateObjectSet<SigningCert>("SigningCerts")); }
        }

        /// <summary>
        /// The string given to AddObject must equal the name passed to CreateObjectSet for the same
        /// type; a mismatch fails only at run time. Only eight sets have an AddTo helper, so other
        /// types must be added through their ObjectSet or through AddObject with their set name.
        /// </summary>
        public void AddToAuthorities(Authority authority)
        {
            this.AddObject("Authorities", authority);
        }

        public void AddToAuthPersons(AuthPerson authPerson)
        {
            this.AddObject("AuthPersons", authPerson);
        }

        public void AddToCrls(Crl crl)
        {
            this.AddObject("Crls", crl);
        }

        public void AddToNames(Name name)
        {
            this.AddObject("Names", name);
        }

        public void AddToPublicKeys(PubKey pubKey)
        {
            this.AddObject("PublicKeys", pubKey);
        }

        public void AddToRegAuthorities(RegAuthority regAuthority)
        {
            this.AddObject("RegAuthorities", regAuthority);
        }

        public void AddToRequests(Request request)
        {
            this.AddObject("Requests", request);
        }

        public void AddToSigningCerts(SigningCert signingCert)
        {
            this.AddObject("SigningCerts", signingCert);
        }
    }
}
