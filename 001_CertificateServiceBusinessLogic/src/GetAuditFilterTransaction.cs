namespace CertificateService.BusinessLogic {
  // Purpose of this transaction is to support ICertAdminD2 Method: GetAuditFilter.
  public class GetAuditFilterTransaction : CertScript {
    /// <summary>
    /// Returns the audit filter from the running service's settings, unchanged.
    /// </summary>
    public int Run() {
      // Settings of the service that running this script.
      return Current.Settings.AuditFilter;
    }
  }
}
