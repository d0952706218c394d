/*
 * Creates script objects bound to a CertScriptContext, either directly or inside a disposable
 * scope that owns a fresh context. CertScriptScope.Create builds a new context and then either
 * begins its transaction or opens a named authority, then builds the inner script through
 * CertScript<T>.Create. On any failure it disposes whatever was already built and rethrows. The
 * scope also owns an AssemblyResolver, created in the private constructor and disposed with the
 * scope. CertScript<T>.Create requires a non-null context and, when an authority name is given,
 * checks that it matches the context's authority before delegating to Script.Create<T>.
 */
#define CODE_ANALYSIS

namespace CertificateService.BusinessLogic
{
    using System.Diagnostics.CodeAnalysis;
    using CertificateService.BusinessEntities;
    using CryptoPro.Data;
    using CryptoPro.Native;

    public class CertScriptScope<T> : ScriptScope<T, CertScriptContext, CertificateServiceRepository>
        where T : Script<CertScriptContext, CertificateServiceRepository>, new()
    {
        /// <summary>
        /// Created in the constructor and released only in Dispose(true); the constructor is
        /// private, so scopes are obtained only through the Create methods.
        /// </summary>
        AssemblyResolver resolver;

        CertScriptScope()
        {
            this.resolver = new AssemblyResolver();
        }

        /* ReSharper disable RedundantAssignment */
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Объект current передаётся в метод Create(), далее он освобождается в классе CertScriptScope.")]
        public static CertScriptScope<T> Create()
        {
            CertScriptScope<T> s = null;
            // Declared outside the try so the catch can dispose a context that was created before
            // a later step failed.
            CertScriptContext current = null;

            try
            {
                current = new CertScriptContext();
                // This overload begins a transaction without opening an authority, and passes a
                // null authority name so the name check is skipped.
                current.Transaction.Begin();

                s = new CertScriptScope<T>();
                s.Inner = CertScript<T>.Create(current, (string)null);
            }
            catch
            {
                if (current != null)
                {
                    current.Dispose();
                }

                if (s != null)
                {
                    s.Dispose();
                }

                throw;
            }

            return s;
        }

        public static CertScriptScope<T> Create(string authority)
        {
            // Defaults newAuthorityEntity to false.
            return Create(authority, false);
        }
        /* ReSharper restore RedundantAssignment */

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Объект current передаётся в метод Create(), далее он освобождается в классе CertScriptScope.")]
        public static CertScriptScope<T> Create(string authority, bool newAuthorityEntity)
        {
            CertScriptScope<T> s = null;
            CertScriptContext current = null;
            try
            {
                current = new CertScriptContext();
                // Opening the authority first lets CertScript<T>.Create compare the context's
                // AuthorityName with the requested name; a mismatch throws and takes the cleanup
                // path below.
                current.OpenAuthority(authority, newAuthorityEntity);

                s = new CertScriptScope<T>();
                s.Inner = CertScript<T>.Create(current, authority);
            }
            catch
            {
                if (current != null)
                {
                    current.Dispose();
                }

                if (s != null)
                {
                    s.Dispose();
                }

                throw;
            }

            return s;
        }

        protected override void Dispose(bool disposing)
        {
            // The resolver is released only on explicit disposal and only once, while base.Dispose
            // is called on every path, including when already disposed.
            if (!this.Disposed)
            {
                if (disposing)
                {
                    this.resolver.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    public static class CertScript<T>
        where T : Script<CertScriptContext, CertificateServiceRepository>, new()
    {
        public static T Create(string authority)
        {
            // Uses the ambient CertScriptContext.Current, so the authority check runs against
            // whatever context is current.
            return Create(CertScriptContext.Current, authority);
        }

        public static T Create(CertScriptContext current)
        {
            Guard.IsNotNull(current, "current");

            return Script<CertScriptContext, CertificateServiceRepository>.Create<T>(current);
        }

        public static T Create(CertScriptContext current, string authority)
        {
            Guard.IsNotNull(current, "current");
            // A null authority skips the comparison, as the scope's parameterless Create relies
            // on.
            if (authority != null)
            {
                Guard.AreEqual(current.AuthorityName, authority, "authority");
            }

            return Script<CertScriptContext, CertificateServiceRepository>.Create<T>(current);
        }        
    }
}
