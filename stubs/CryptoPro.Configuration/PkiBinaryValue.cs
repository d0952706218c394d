// Stand-in for the outside library CryptoPro.Configuration (not available here): a binary (Base64) value of the PKI policy.
namespace CryptoPro.Configuration
{
    public class PkiBinaryValue
    {
        public PkiBinaryValue(byte[] value)
        {
            this.Value = value;
        }

        public byte[] Value { get; private set; }
    }
}
