/*
 * Declares enums for the configuration source, row-deletion filtering, extension-rule subjects as
 * combinable bit flags, and extension-rule comparison operations.
 */
namespace CertificateService.BusinessLogic
{
    using System;

    public enum ConfigEntrySource
    {
        Running,    // Для изменения параметров при работающем ЦС
        Configured  // Для изменения параметров при остановленном ЦС
    }

    public enum DeleteRowFilter
    {
        None,
        Cert,
        Request
    }

    [Flags]
    public enum ExtRuleSubject
    {
        /// <summary>
        /// Each member takes its own bit, 0 through 18, so subjects can be OR-combined; for example
        /// SN | CN is 1 + 512 = 513.
        /// </summary>
        SN = 1 << 0,
        GN = 1 << 1,
        IN = 1 << 2,
        T = 1 << 3,
        UN = 1 << 4,
        SA = 1 << 5,
        UA = 1 << 6,
        DSN = 1 << 7,
        DC = 1 << 8,
        CN = 1 << 9,
        OU = 1 << 10,
        O = 1 << 11,
        L = 1 << 12,
        S = 1 << 13,
        C = 1 << 14,
        E = 1 << 15,
        RDN = 1 << 16,
        Eku = 1 << 17,
        Ext = 1 << 18
    }

    public enum ExtRuleOperation
    {
        Equal, 
        NotEqual,
        Contain,
        NotContain,
        Contains,
        NotContains
    }    
}
