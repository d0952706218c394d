// Stand-in for EF4's object layer (System.Data.Entity) over an in-memory store: the sources import the
// namespaces System.Data.Entity and System.Data.Objects.SqlClient without using a type of them; these
// empty types only make the namespaces exist.
namespace System.Data.Entity
{
    public static class NamespaceMarker
    {
    }
}

namespace System.Data.Objects.SqlClient
{
    public static class NamespaceMarker
    {
    }
}
