/*
 * Holds the three string values for a print mode: "mobile", "pc" and "both".
 */
using System.Drawing.Printing;

namespace LorroNo.Print
{
    public static class PrintModes
    {
        public const string MobileQr = "mobile";
        public const string PcIntercept = "pc";
        public const string Both = "both";
    }
}
