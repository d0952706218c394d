// Stand-in for the outside library CryptoPro.Configuration (not available here): one check of a Validation.
namespace CryptoPro.Configuration
{
    /// <summary>
    /// A check that throws when it fails.
    /// </summary>
    public interface ICondition
    {
        void Verify();
    }
}
