namespace CertificateService.BusinessEntities.Resources
{
    /// <summary>
    /// The sources import this namespace with a using directive but take no type from it; this
    /// type gives the namespace something to hold.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
