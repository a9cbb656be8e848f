/*
 * Keeps a shared, in-memory list of printer settings and exposes the app's switches and account
 * values, which are stored as strings through AppSettingHelper. The list is loaded once from
 * PrinterConfigService when the class is first used. RunImportDefaultDataTask fills the list on a
 * background task, but only when it is empty. RemovePrinter and RemoveSetting delete from the
 * service first and then from the list. The bool switches parse the stored text on each read, and
 * PrintModeToken combines two of them into one token.
 */
namespace LorroNo.Print
{
    using LorroNo.PrintHelper;
    using System.Collections.Generic;
    using System.Drawing.Printing;
    using System.Threading.Tasks;

    public static class INI
    {
        #region 打印机参数

        /// <summary>
        /// This field must stay above PrinterSettings: static initializers run in text order, so
        /// the next line's call would otherwise hit a null service.
        /// </summary>
        private static readonly LorroNo.Services.PrinterConfigService _printerConfigService = new LorroNo.Services.PrinterConfigService();
        /// <summary>
        /// Loaded once, at type initialization, and shared by every caller. Later changes through
        /// this class alter this list directly and do not reload it.
        /// </summary>
        private static List<INIPrinterSetting> PrinterSettings = _printerConfigService.GetAllPrinterSettings();

        /// <summary>
        /// 初始化导入打印机默认参数（异步执行，避免阻塞主线程）
        /// </summary>
        public static Task RunImportDefaultDataTask()
        {
            // The task is created cold and started below, so the caller always gets a task that is
            // already running.
            Task task = new Task(() =>
            {
                // Seeding only on an empty list keeps any stored configuration, and running the
                // task again after seeding adds nothing.
                if(PrinterSettings.Count==0)
                {
                    var printers = LocalPrinter.GetLocalPrinters();
                    // Each accepted printer uses four consecutive numbers. For example, the first
                    // gets Printer_1 to Printer_4 and the second gets Printer_5 to Printer_8.
                    int i = 0;
                    foreach (var p in printers)
                    {
                        // Exact name matches drop these virtual printers. A skipped printer uses
                        // no number, so the numbering stays contiguous.
                        if (p != "导出为WPS PDF" && p != "OneNote" && p != "Microsoft XPS Document Writer"&& p != "Microsoft Print to PDF" && p!= "Fax")
                        {
                            i++;
                            INIPrinterSetting idPhotoSetting = new INIPrinterSetting("Printer_"+i);
                            idPhotoSetting.PrinterName = p;
                            idPhotoSetting.PrinterSettingDisplayName = "证件照冲印";
                            // The type is fully qualified because the static field PrinterSettings
                            // hides the System.Drawing.Printing type name inside this class.
                            System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();
                            settings.PrinterName = p;
                            foreach (var paper in settings.PaperSizes)
                            {
                                if (paper != null)
                                {
                                    PaperSize ps = (PaperSize)paper;
                                    // PaperSize dimensions are in hundredths of an inch, so 400 by
                                    // 600 is a 4 by 6 inch sheet. The first match wins, and if the
                                    // printer lists none, PaperSize stays null.
                                    if (ps.Width == 400 && ps.Height == 600)
                                    {
                                        idPhotoSetting.PaperSize = ps.PaperName;
                                        break;
                                    }
                                }
                            }
                            idPhotoSetting.Enable = true;
                            idPhotoSetting.CanDuplex = true;
                            // The four entries for one printer differ only in display name, paper,
                            // PrintType (2, 3, 0, 1) and SupportsColor (1 for this entry, 2 for
                            // the others).
                            idPhotoSetting.PrintType = 2;
                            idPhotoSetting.SupportsColor = 1;
                            idPhotoSetting.ResolutionKind = 0;

                            //扫描照片打印
                            i++;
                            INIPrinterSetting scanSetting = new INIPrinterSetting("Printer_" + i);
                            scanSetting.PrinterName = p;
                            scanSetting.PrinterSettingDisplayName = "扫描打印";
                            scanSetting.PaperSize = "A4";
                            scanSetting.Enable = true;
                            scanSetting.CanDuplex = true;
                            scanSetting.PrintType = 3;
                            scanSetting.SupportsColor = 2;
                            scanSetting.ResolutionKind = 0;

                            //文档打印
                            i++;
                            INIPrinterSetting documentSetting = new INIPrinterSetting("Printer_" + i);
                            documentSetting.PrinterName = p;
                            documentSetting.PrinterSettingDisplayName = "文档打印";
                            documentSetting.PaperSize = "A4";
                            documentSetting.Enable = true;
                            documentSetting.CanDuplex = true;
                            documentSetting.PrintType = 0;
                            documentSetting.SupportsColor = 2;
                            documentSetting.ResolutionKind = 0;
                            //图片打印
                            i++;
                            INIPrinterSetting imageSetting = new INIPrinterSetting("Printer_" + i);
                            imageSetting.PrinterName = p;
                            imageSetting.PrinterSettingDisplayName = "图片打印";
                            imageSetting.PaperSize = "A4";
                            imageSetting.Enable = true;
                            imageSetting.CanDuplex = true;
                            imageSetting.PrintType = 1;
                            imageSetting.SupportsColor = 2;
                            imageSetting.ResolutionKind = 0;

                            // The entries are appended in numbering order, and only to the
                            // in-memory list.
                            PrinterSettings.Add(idPhotoSetting);
                            PrinterSettings.Add(scanSetting);
                            PrinterSettings.Add(documentSetting);
                            PrinterSettings.Add(imageSetting);
                        }
                    }
                }
            });
            //开启一个线程来异步导入数据配置，避免阻塞底层任务的处理
            task.Start();
            return task;
        }

        /// <summary>
        /// Removes every setting for that printer name. The service call runs first, so if it
        /// throws, the list is left unchanged.
        /// </summary>
        public static void RemovePrinter(string PrinterName)
        {
            _printerConfigService.DeletePrinterSettings(PrinterName);
            PrinterSettings.RemoveAll(a => a.PrinterName == PrinterName);
        }

        /// <summary>
        /// Removes a single entry, matched by its Printer_n key rather than by its display name.
        /// </summary>
        public static void RemoveSetting(string PrinterSettingName)
        {
            _printerConfigService.DeletePrinterSetting(PrinterSettingName);
            PrinterSettings.RemoveAll(a => a.PrinterSettingName == PrinterSettingName);
        }
        #endregion

        #region 软件设置

        // 打印进度窗口自动弹出
        public static bool AutoOpenDisplayViewEnable
        {
            // TryParse leaves result false when the value is missing or unreadable, so this switch
            // defaults to off. The setter writes "True" or "False", which TryParse reads back.
            get { bool result;bool.TryParse(AppSettingHelper.GetSettingString("AutoOpenDisplayViewEnable"), out result);return result; }
            set { AppSettingHelper.UpdateSettingString("AutoOpenDisplayViewEnable", value.ToString()); }
        }
        //悬浮窗自动弹出
        public static bool AutoOpenFloatWindowEnable
        {
            get { bool result;bool.TryParse(AppSettingHelper.GetSettingString("AutoOpenFloatWindowEnable"), out result);return result; }
            set { AppSettingHelper.UpdateSettingString("AutoOpenFloatWindowEnable", value.ToString()); }
        }

        //软件登陆账号
        public static string LoginEmail
        {
            get { return AppSettingHelper.GetSettingString("LoginEmail"); }
            set { AppSettingHelper.UpdateSettingString("LoginEmail", value); }
        }

        //软件初始化
        public static string INIT
        {
            get { return AppSettingHelper.GetSettingString("INIT"); }
            set { AppSettingHelper.UpdateSettingString("INIT", value); }
        }

        //公司APPID
        public static string APPID
        {
            get { return AppSettingHelper.GetSettingString("APPID"); }
            set { AppSettingHelper.UpdateSettingString("APPID", value); }
        }

        //公司私钥
        public static string Code
        {
            get { return AppSettingHelper.GetSettingString("Code"); }
            set { AppSettingHelper.UpdateSettingString("Code", value); }
        }

        //运营密码
        public static string OperationPassword
        {
            get { return AppSettingHelper.GetSettingString("OperationPassword"); }
            set { AppSettingHelper.UpdateSettingString("OperationPassword", value); }
        }

        //PC本地自助打印
        public static bool PCSelfPrintingEnable
        {
            get { bool result; bool.TryParse(AppSettingHelper.GetSettingString("PCSelfPrintingEnable"), out result); return result; }
            // After storing the value, the setter notifies PrintQueueService so that it picks up
            // the new switch.
            set { AppSettingHelper.UpdateSettingString("PCSelfPrintingEnable", value.ToString()); LorroNo.PrintQueueMonitor.PrintQueueService.UpdatePCSelfPrintingEnable(); }
        }

        //手机扫码打印
        public static bool MobileScanEnable
        {
            // Unlike the other switches, a missing or empty value means on. A non-empty value that
            // cannot be parsed still gives false.
            get { string val = AppSettingHelper.GetSettingString("MobileScanEnable"); if (string.IsNullOrEmpty(val)) return true; bool result; bool.TryParse(val, out result); return result; }
            set { AppSettingHelper.UpdateSettingString("MobileScanEnable", value.ToString()); }
        }

        // 支持多台电脑登录（与PC本地自助打印开关一致）
        public static bool AllowMultiDeviceLogin
        {
            // This property is read-only and always mirrors PCSelfPrintingEnable, so it changes
            // only through that setter.
            get { return PCSelfPrintingEnable; }
        }

        // 打印模式 Token：both / mobile / pc
        public static string PrintModeToken
        {
            // Tracing the cases: both switches on gives "both"; PC off gives "mobile" even when
            // mobile is also off; mobile off with PC on gives "pc".
            get { var mobile = MobileScanEnable; var pc = PCSelfPrintingEnable; if (mobile && pc) return "both"; if (!pc) return "mobile"; return "pc"; }
        }

        #endregion
    }
}
