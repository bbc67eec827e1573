namespace Lanvarel.NETMF.MSTAR.UPOS
{
    /// <summary>
    /// UnifiedPOS values carried in the printer's status registers.
    /// </summary>
    public static class OPOS
    {
        public enum PRINTER_STATE
        {
            MONITOR = 1,
            FISCAL_RECEIPT = 2,
        }

        public enum RECEIPT_TYPE
        {
            SALES = 4,
        }

        public enum ERROR_CODE
        {
            SUCCESS = 0,
            ILLEGAL = 106,
        }
    }
}
