// Stand-in for the outside library CryptoPro.Configuration (not available here): calendar addition of a VariableTimeSpan to a time.
namespace CryptoPro.Configuration
{
    public static class VariableTimeSpanExtensions
    {
        public static System.DateTimeOffset Add(this System.DateTimeOffset value, VariableTimeSpan span)
        {
            CryptoPro.Native.Guard.IsNotNull(span, "span");
            return span.AddTo(value);
        }
    }
}
