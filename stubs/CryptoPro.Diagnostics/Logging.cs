// Stand-in for the outside library CryptoPro.Diagnostics (not available here): only the members the sources call.
using System.Diagnostics;

namespace CryptoPro.Diagnostics
{
    /// <summary>
    /// One diagnostic message, built fluently: Logging.New().Trace().Error().Write(text). It goes
    /// to the TraceSource "CryptoPro.Diagnostics" (listeners from the application's
    /// system.diagnostics configuration) with the severity chosen, Information unless another is
    /// set.
    /// </summary>
    public class Logging
    {
        private static readonly TraceSource Source = new TraceSource("CryptoPro.Diagnostics", SourceLevels.All);

        private TraceEventType eventType = TraceEventType.Information;

        private Logging()
        {
        }

        public static Logging New()
        {
            return new Logging();
        }

        /// <summary>
        /// Sends the message to the trace channel, the only one this stand-in has.
        /// </summary>
        public Logging Trace()
        {
            return this;
        }

        public Logging Error()
        {
            this.eventType = TraceEventType.Error;
            return this;
        }

        public void Write(string message)
        {
            Source.TraceEvent(this.eventType, 0, message ?? string.Empty);
            Source.Flush();
        }
    }
}
