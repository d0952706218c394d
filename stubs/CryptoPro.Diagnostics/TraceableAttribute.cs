// Stand-in for the outside library CryptoPro.Diagnostics (not available here): only the members the sources call.
using System;

namespace CryptoPro.Diagnostics
{
    /// <summary>
    /// Marks a type or member whose calls may be traced. It carries no data; the sources use it
    /// only to find this assembly (AssemblyResolver).
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class TraceableAttribute : Attribute
    {
    }
}
