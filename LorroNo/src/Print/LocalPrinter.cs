/*
 * Lists the names of all printers installed on this machine, as reported by System.Drawing's
 * PrinterSettings.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace LorroNo.Print
{
    /// <summary>
    /// 本机打印机
    /// </summary>
    public static class LocalPrinter
    {
        /// <summary>获取本机已安装的打印机名称</summary>
        public static List<string> GetLocalPrinters()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
    }
}
