// Stand-in for the key service CertificateService.KeySrv (a separate server holding the CA keys, not available here): its administration interface; KeySrvAdmin is the in-process stand-in behind it.
namespace CertificateService.KeySrv
{
    /// <summary>
    /// The key service registers CA certificates with their key containers, acquires a key and
    /// keeps it until it is released, keeps usage flags per registration and signs with the
    /// acquired key. A registration is found by the raw certificate (or its thumbprint).
    /// </summary>
    public interface IKeySrvAdmin
    {
        void AcquirePrivateKey(int registrationId, string pin);
        int FindRegistrationId(byte[] rawCertificate);
        int FindRegistrationIdByThumbprint(string thumbprint, bool acquiredOnly, int keyUsageFlags);
        void InstallCrlToStore(byte[] rawCrl);
        bool PrivateKeyAcquired(int registrationId);
        int Register(byte[] rawCertificate, string keyContainerName, string providerName, int providerType, bool machineKeySet, int hashAlgorithm);
        void ReleasePrivateKey(int registrationId);
        string RetrieveSchedule(string taskName);
        byte[] SignAndEncode(int registrationId, byte[] encodedTbs);
        byte[] SignCms(int registrationId, byte[] encodedCms);
        void UpdateSchedule(string taskName, string authorityName, int reason, string serializedSchedule);

        /// <summary>The usage flags (AuthorityKeyUsage bits) the service holds for the registration.</summary>
        int GetKeyUsage(int registrationId);

        void SetKeyUsage(int registrationId, int keyUsage);
    }
}
