/*
 * Wraps a System.Drawing.Printing PrintDocument so one printer's settings can be bound in a WPF
 * view. Setting PrinterName points the internal PrinterSettings at that printer, and Duplex, paper
 * size and paper source then read and write straight through to those settings, so PrinterName
 * should be set first. The integer flags for colour, paper type, position and resolution are
 * stored as given, and the matching ...Str getters turn them into Chinese labels. Setters raise no
 * change events, so callers call NotifyChange after updating to refresh the bindings.
 */
using FirstFloor.ModernUI.Presentation;
using System.Drawing.Printing;
using System.Windows;

namespace LorroNo.Pages
{
    public class PrinterInfoViewModel : NotifyPropertyChanged
    {

        /// <summary>
        /// Each view model owns its own PrintDocument, and the printer-backed properties read its
        /// PrinterSettings live rather than cached copies.
        /// </summary>
        private PrintDocument docToPrint;
        private string printerName;

        public PrinterInfoViewModel()
        {
            docToPrint = new PrintDocument();
        }

        public void NotifyChange()
        {
            // A null property name tells WPF bindings that every property changed, so one call
            // refreshes all label and pass-through values.
            this.OnPropertyChanged(null);
        }

        public string PrinterName
        { get { return this.printerName; }
            set
            {
                printerName = value;
                // Redirects the settings to the named printer, so later reads of Duplex,
                // PaperSizes and the other pass-through properties reflect that printer.
                docToPrint.PrinterSettings.PrinterName = printerName; 
            }
        }
        public Duplex Duplex
        {
            get { return docToPrint.PrinterSettings.Duplex; }
            set { docToPrint.PrinterSettings.Duplex = value; }
        }

        public PrinterSettings.PaperSizeCollection PaperSizes
        {
            get { return docToPrint.PrinterSettings.PaperSizes; }
        }
        public string PaperSizeName
        { get {
                // Checks through the PaperSize getter, which turns a throwing read into null, so
                // an unusable printer gives an empty name instead of an exception.
                if (this.PaperSize == null)
                    return string.Empty;
                return docToPrint.PrinterSettings.DefaultPageSettings.PaperSize.PaperName.ToString();
            } }
        public PaperSize PaperSize {
            get {
                // Reading DefaultPageSettings can throw, for example for an invalid printer name;
                // any exception becomes null.
                try
                {
                    return docToPrint.PrinterSettings.DefaultPageSettings.PaperSize;
                }
                catch
                {
                    return null;
                }
            }
            set { docToPrint.PrinterSettings.DefaultPageSettings.PaperSize = value; }
        }


        public PrinterSettings.PaperSourceCollection PaperSources
        {
            get { return docToPrint.PrinterSettings.PaperSources; }
        }
        public string PaperSourceName
        {
            get {
                // Same guard as PaperSizeName: a failed PaperSource read yields an empty name.
                if (this.PaperSource == null)
                    return string.Empty;
                return docToPrint.PrinterSettings.DefaultPageSettings.PaperSource.SourceName.ToString();
            }
        }
        public PaperSource PaperSource
        {
            get
            {
                try
                {
                    return docToPrint.PrinterSettings.DefaultPageSettings.PaperSource;
                }
                catch
                {
                    return null;
                }
            }
            set { docToPrint.PrinterSettings.DefaultPageSettings.PaperSource = value; }
        }
        /// <summary>
        /// 0 means black-and-white only, 1 colour only, and any other value both.
        /// </summary>
        public int SupportsColor { get; set; }
        public string SupportsColorStr
        {
            get {
                switch (SupportsColor)
                {
                    case 0:
                        return "仅黑白";
                    case 1:
                        return "仅彩色";
                    default:
                        return "黑白及彩色";
                }
            }
        }
        public string IsValid
        {
            get {
                if (docToPrint.PrinterSettings.IsValid == false)
                    return "未知";
                return "正常";
            }
        }
        public Visibility DisplayMode { get; set; }
        public Visibility AddMode { get; set; }

        public string IsShareStr
        {
            get {
                if (IsShare == true)
                    return "已共享";
                return "未共享";
            }
        }
        public bool IsShare { get; set; }
        public bool CanDuplex { get; set; }
        public int PaperType { get; set; }
        public string PaperTypeStr {
            get
            {
                // Values 0 to 3 map to document, photo, ID photo and ID scan printing; any other
                // value shows an empty label.
                switch (PaperType)
                {
                    case 0:
                        return "文档打印";
                    case 1:
                        return "图片打印";
                    case 2:
                        return "证件照打印";
                    case 3:
                        return "证件扫描打印";
                    default:
                        return "";
                }
            }
        }

        public int PaperPosition { get; set; }
        public string PaperPositionStr
        {
            get {
                // 0, 1 and 2 map to left, middle and right; other values show an empty label.
                switch (PaperPosition)
                {
                    case 0:
                        return "左边";
                    case 1:
                        return "中间";
                    case 2:
                        return "右边";
                    default:
                        return "";
                }
            }
        }
        
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public int ResolutionKind { get; set; }
        public string ResolutionStr
        {
            get {
                // The negative codes match PrinterResolutionKind High, Low, Medium and Draft;
                // other negatives such as Custom fall through to the numeric form, so ResolutionX
                // 600 and ResolutionY 300 give "600x300".
                if (ResolutionKind < 0)
                {
                    switch(ResolutionKind)
                    {
                        case -4: return "高";
                        case -2: return "低";
                        case -3: return "中";
                        case -1: return "草稿品质";
                    }
                }

                return ResolutionX.ToString() + "x" + ResolutionY.ToString();
            }
        }
        public string DevModeFileName { get; set; }
    }
}
