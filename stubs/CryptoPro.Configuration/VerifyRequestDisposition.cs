// Stand-in for the outside library CryptoPro.Configuration (not available here): only the members the sources call.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// Result of a policy module, with the certsrv VR_* numbers. Several names are used for each
    /// result; one result is one value:
    /// ModuleManager runs the chain while modules return Issue and returns Issue at its end,
    /// policies answer Issue, VR_INSTANT_OK, InstantOk or Accept, CertRequestTransaction reads
    /// Success, and RenewingRequestComposer expects NoProcessingRequired from a chain that passed.
    /// </summary>
    public enum VerifyRequestDisposition
    {
        /// <summary>VR_PENDING: the request waits for an officer.</summary>
        Pending = 0,

        /// <summary>VR_INSTANT_OK: the module has nothing against issuing.</summary>
        Issue = 1,
        VR_INSTANT_OK = Issue,
        InstantOk = Issue,
        Accept = Issue,
        Success = Issue,
        NoProcessingRequired = Issue,

        /// <summary>VR_INSTANT_BAD: the request is refused (or a module failed).</summary>
        Fail = 2,
        Failed = Fail,
        Failure = Fail,
        Deny = Fail,
    }
}
