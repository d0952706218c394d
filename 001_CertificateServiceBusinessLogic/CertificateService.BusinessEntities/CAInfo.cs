/*
 * A plain, settable data object that carries counts and flags about a certification authority.
 */
using System;

namespace CertificateService.BusinessEntities
{
    public class CAInfo
    {
        public CAInfo() { }
        public int CASignatureCerts { get; set; }
        public int ExitAlgorithms { get; set; }
        public bool IsReadyForIssuing { get; set; }
        public int PolicyAlgorithms { get; set; }
        public bool SubordinateCA { get; set; }
    }
}
