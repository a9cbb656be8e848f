/*
 * Wraps the Windows spooler API (winspool) to read a printer's DEVMODE, write it back through
 * `SetPrinter`, and read its status. The public `ChangePrinterSetting` opens the printer and has
 * `DocumentProperties` fill a DEVMODE buffer. It then calls the private overload, which runs
 * `GetPrinterSettings` to load the PRINTER_INFO_2 data and reuses the buffers and handle that
 * method left in instance fields. `SetPrinter` at level 2 then applies the data. Because of these
 * fields, `GetPrinterSettings` must run before the private overload on the same instance.
 * `GetPrinterStatusInt` reads the `Status` field on its own handle, and `GetPrinterStatus` turns a
 * single status value into text.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroNo
{
    public class PrinterSetting
    {
        /// <summary>
        /// With no `StructLayout` attribute the struct uses sequential layout and ANSI strings. The
        /// two 32-character name fields are marshaled as fixed 32-byte character arrays, to match
        /// the buffers returned by `DocumentPropertiesA`.
        /// </summary>
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmUnusedPadding;
            public short dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
        }

        /// <summary>
        /// ANSI layout, to match the buffer that `GetPrinterA` fills at level 2; each string field
        /// is a pointer into that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pServerName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pShareName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pLocation;
            /// <summary>
            /// Points at the DEVMODE that `SetPrinter` applies; the private `ChangePrinterSetting`
            /// points it at `devModeData`.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public Int32 Attributes;
            public Int32 Priority;
            public Int32 DefaultPriority;
            public Int32 StartTime;
            public Int32 UntilTime;
            public Int32 Status;
            public Int32 cJobs;
            public Int32 AveragePPM;
        }

        /// <summary>
        /// Passed by reference to `OpenPrinter`. A zero `pDatatype` and a zero `pDevMode` pass null
        /// for those members.
        /// </summary>
        public struct PRINTER_DEFAULTS
        {
            public int pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        const int DM_OUT_BUFFER = 2;
        const int STANDARD_RIGHTS_REQUIRED = (0x000F0000);
        const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        const int PRINTER_ACCESS_USE = 0x00000008;
        /// <summary>
        /// Combined rights: 0x000F0000 | 0x4 | 0x8 = 0x000F000C, asked for when the settings are to
        /// be changed.
        /// </summary>
        const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

        /// <summary>
        /// Shared state: `GetPrinterSettings` sets `hPrinter`, `pinfo`, `ptrPrinterInfo` and
        /// `devModeData`, and the private `ChangePrinterSetting` then uses them to call
        /// `SetPrinter`.
        /// </summary>
        IntPtr hPrinter;
        PRINTER_DEFAULTS PrinterValues = new PRINTER_DEFAULTS();
        PRINTER_INFO_2 pinfo = new PRINTER_INFO_2();
        DEVMODE dm = new DEVMODE();
        IntPtr ptrDM;
        IntPtr ptrPrinterInfo;
        int sizeOfDevMode;
        int lastError;
        int nBytesNeeded;
        long nRet;
        int intError;
        int nJunk;
        IntPtr devModeData;

        /// <summary>
        /// 释放打印机设置句柄
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// 获取打印机设置
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="hPrinter"></param>
        /// <param name="pDeviceName"></param>
        /// <param name="pDevModeOutput"></param>
        /// <param name="pDevModeInput"></param>
        /// <param name="fMode"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesA", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr
        hPrinter, [MarshalAs(UnmanagedType.LPStr)] string pDeviceName, IntPtr
        pDevModeOutput, ref IntPtr pDevModeInput, int fMode);

        /// <summary>
        /// 获取本地打印机对象句柄
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <param name="dwLevel"></param>
        /// <param name="pPrinter"></param>
        /// <param name="dwBuf"></param>
        /// <param name="dwNeeded"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "GetPrinterA", SetLastError = true,
        CharSet = CharSet.Ansi, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        private static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int dwBuf, out int dwNeeded);

        //功能：获取打开打印机句柄
        //参数：szPrinter 打印机名称。为空时表示默认打印机
        //      hPrinter  打印机句柄
        //      pd        配置参数
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi,
        ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter,
        out IntPtr hPrinter, ref PRINTER_DEFAULTS pd);

        /// <summary>
        /// 设置本地打印机对象
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <param name="Level"></param>
        /// <param name="pPrinter"></param>
        /// <param name="Command"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool SetPrinter(IntPtr hPrinter, int Level, IntPtr pPrinter, int Command);


        /// <summary>
        /// 修改打印机设置
        /// </summary>
        /// <param name="i_printerName">打印机名称</param>
        public void ChangePrinterSetting(string i_printerName)
        {
            //设置外部只读指针为空
            IntPtr printerHandle = IntPtr.Zero;//返回默认数据
            // Starts as zero, so the first `DocumentProperties` call, with mode 0 and no output
            // buffer, returns the DEVMODE size in bytes; `AllocHGlobal` then allocates that size.
            IntPtr ptrBuffer = IntPtr.Zero;
            IntPtr DevModeInput = IntPtr.Zero;

            // These values also stay in the shared field that `GetPrinterSettings` passes to its
            // own `OpenPrinter` call, so that second handle is opened with the same full access.
            PrinterValues.pDatatype = 0;
            PrinterValues.pDevMode = IntPtr.Zero;
            PrinterValues.DesiredAccess = PRINTER_ALL_ACCESS;
            //1:打开打印机获取打印机句柄
            if (!OpenPrinter(i_printerName, out printerHandle, ref PrinterValues))//默认数据
            {
                // Throws before any buffer is allocated, so nothing needs freeing on this path.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            //2:获取打印机设置，需要close打印机
            ptrBuffer = Marshal.AllocHGlobal(DocumentProperties(IntPtr.Zero, printerHandle, i_printerName, ptrBuffer,
            ref DevModeInput, 0));
            //修改标示符
            int nNoBits = 6;
            //3:读取配置信息
            if (DocumentProperties(IntPtr.Zero, printerHandle, i_printerName, ptrBuffer, ref DevModeInput, nNoBits) == 1)
            {
                //配置默认参数
                PrinterValues.pDevMode = ptrBuffer;
                // Reached only when the second `DocumentProperties` call, with mode 6, returns
                // exactly 1. In that case the buffer holds the DEVMODE, which is copied into a
                // managed struct.
                DEVMODE devMode = (DEVMODE)Marshal.PtrToStructure(ptrBuffer, typeof(DEVMODE));

                //打印设置
                ChangePrinterSetting(i_printerName, ref devMode);

            }
            //4.close
            ClosePrinter(printerHandle);
            // Clears the shared pointer before the buffer is freed, so `PrinterValues` no longer
            // refers to the freed memory.
            PrinterValues.pDevMode = IntPtr.Zero;
            Marshal.FreeHGlobal(ptrBuffer);
        }


        //设置打印机配置
        private void ChangePrinterSetting(string i_printerName, ref DEVMODE i_devMode)
        {
            ////获取打印机配置
            dm = GetPrinterSettings(i_printerName);
            //更新DEVMODE为用户指定
            dm = i_devMode;

            //将struct 转换成IntPtr for the SetPrinter as pPrinter parameter
            Marshal.StructureToPtr(dm, devModeData, true);
            //将新的设置信息赋值给pDevMode（PRINTER_INFO_2结构体指针）
            pinfo.pDevMode = devModeData;
            //为PRINTER_INFO_2结构体指针指向的内存区域赋值
            pinfo.pSecurityDescriptor = IntPtr.Zero;
            //将结构体转换成指针
            Marshal.StructureToPtr(pinfo, ptrPrinterInfo, false);
            //非常重要：150==ERROR_INVALID_DATATYPE
            lastError = Marshal.GetLastWin32Error();
            // Replaces the DEVMODE read from the printer with `i_devMode`, then writes it into
            // `devModeData` and points `pinfo.pDevMode` at it. The updated `pinfo` is marshaled
            // into `ptrPrinterInfo` and applied by `SetPrinter` at level 2 with command 0.
            // `Convert.ToInt16` turns the bool result into 1 or 0.
            nRet = Convert.ToInt16(SetPrinter(hPrinter, 2, ptrPrinterInfo, 0));
            if (nRet == 0)
            {
                // The throw happens before the close below, so `hPrinter` is closed only after a
                // successful `SetPrinter`.
                lastError = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            if (hPrinter != IntPtr.Zero)
            {
                //关闭打印机
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// 获取打印机配置
        /// </summary>
        /// <param name="i_printerName">打印机名称</param>
        /// <returns></returns>
        public DEVMODE GetPrinterSettings(string i_printerName)
        {
            // Opens with whatever `PrinterValues` holds at this point. On a new instance that is
            // all zeros; when reached through `ChangePrinterSetting`, it holds the full-access
            // rights set there.
            nRet = Convert.ToInt32(OpenPrinter(i_printerName, out hPrinter, ref PrinterValues));
            if (nRet == 0)
            {
                lastError = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // Size query: with no buffer, the call only reports the needed byte count in
            // `nBytesNeeded`. A count of zero or less is treated as failure.
            GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nBytesNeeded);
            if (nBytesNeeded <= 0)
            {
                throw new Exception("Unable to allocate memory by demo"); //Could not get printer handle...
            }
            // This buffer and the handle in `hPrinter` stay in fields after the method returns,
            // because the private `ChangePrinterSetting` writes `pinfo` back into the buffer and
            // passes both to `SetPrinter`.
            ptrPrinterInfo = Marshal.AllocHGlobal(nBytesNeeded); //Allocate memory for the printer data to be returned (non-shared)...

            nRet = Convert.ToInt32(GetPrinter(hPrinter, 2, ptrPrinterInfo, nBytesNeeded, out nJunk));
            if (nRet == 0)
            {
                lastError = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // The string fields of `pinfo` are copied out, while `pDevMode` still points into
            // `ptrPrinterInfo`.
            pinfo = (PRINTER_INFO_2)Marshal.PtrToStructure(ptrPrinterInfo, typeof(PRINTER_INFO_2));
            IntPtr pDummy = new IntPtr();
            // When the printer has no DEVMODE, one is built from the driver defaults by a size
            // query with mode 0, then a fill with `DM_OUT_BUFFER`. It is stored in
            // `pinfo.pDevMode`.
            if (pinfo.pDevMode == IntPtr.Zero)
            {
                //If it is NULL, we will allocate memory and then re-populate with the default values...
                IntPtr hDummy = new IntPtr();
                sizeOfDevMode = DocumentProperties(IntPtr.Zero, hPrinter, i_printerName, hDummy, ref hDummy, 0);
                ptrDM = Marshal.AllocCoTaskMem(sizeOfDevMode);
                int i = DocumentProperties(IntPtr.Zero, hPrinter, i_printerName, ptrDM, ref hDummy, DM_OUT_BUFFER);
                if (i < 0 || ptrDM == IntPtr.Zero)
                {
                    throw new Exception("demo:Cannot get DEVMODE data");
                }
                pinfo.pDevMode = ptrDM;
            }

            // Independently of the block above, this asks for the DEVMODE size again and allocates
            // `devModeData` with that many bytes. The second call fills it, and the result is the
            // DEVMODE returned.
            intError = DocumentProperties(IntPtr.Zero, hPrinter, i_printerName, IntPtr.Zero, ref pDummy, 0);
            //2.2 Allocate the length...
            devModeData = Marshal.AllocHGlobal(intError);
            //2.3 Get printer properties...
            intError = DocumentProperties(IntPtr.Zero, hPrinter, i_printerName, devModeData, ref pDummy, DM_OUT_BUFFER);

            //3
            DEVMODE pDevMode_In_Use = (DEVMODE)Marshal.PtrToStructure(devModeData, typeof(DEVMODE));

            // `nRet` still holds the result of the second `GetPrinter` call, which already threw
            // if it was zero, so only a zero handle can fail here.
            if (nRet == 0 || (hPrinter == IntPtr.Zero))
            {
                lastError = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            return pDevMode_In_Use;
        }

        /// <summary>
        /// 获取打印机状态
        /// </summary>
        /// <param name="intValue"></param>
        /// <returns></returns>
        public static string GetPrinterStatus(int intValue)
        {
            // Matches whole values only. A status with more than one bit set, such as PAUSED |
            // ERROR = 3, falls to the default "unknown" text.
            string str = string.Empty;
            switch (intValue)
            {
                // Zero means no status bit is set, which is shown as ready.
                case 0:
                    str = "准备就绪（Ready）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_BUSY:
                    str = "忙(Busy）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_DOOR_OPEN:
                    str = "被打开（Printer Door Open）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_ERROR:
                    str = "错误(Printer Error）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_INITIALIZING:
                    str = "初始化(Initializing）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_IO_ACTIVE:
                    str = "正在输入,输出（I/O Active）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_MANUAL_FEED:
                    str = "手工送纸（Manual Feed）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_NO_TONER:
                    str = "无墨粉（No Toner）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_NOT_AVAILABLE:
                    str = "不可用（Not Available）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_OFFLINE:
                    str = "脱机（Off Line）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_OUT_OF_MEMORY:
                    str = "内存溢出（Out of Memory）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_OUTPUT_BIN_FULL:
                    str = "输出口已满（Output Bin Full）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PAGE_PUNT:
                    str = "当前页无法打印（Page Punt）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PAPER_JAM:
                    str = "塞纸（Paper Jam）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PAPER_OUT:
                    str = "打印纸用完（Paper Out）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PAPER_PROBLEM:
                    str = "纸张问题（Page Problem）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PAUSED:
                    str = "暂停（Paused）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PENDING_DELETION:
                    str = "正在删除（Pending Deletion）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PRINTING:
                    str = "正在打印（Printing）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_PROCESSING:
                    str = "正在处理（Processing）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_TONER_LOW:
                    str = "墨粉不足（Toner Low）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_USER_INTERVENTION:
                    str = "需要用户干预（User Intervention）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_WAITING:
                    str = "等待（Waiting）";
                    break;
                case (int)PrinterStatus.PRINTER_STATUS_WARMING_UP:
                    str = "热机中（Warming Up）";
                    break;
                default:
                    str = "未知状态（Unknown Status）";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Each member is a single bit of the PRINTER_INFO_2 `Status` field, so a real status can
        /// combine several of them.
        /// </summary>
        [Flags]
        internal enum PrinterStatus
        {
            PRINTER_STATUS_BUSY = 0x00000200,
            PRINTER_STATUS_DOOR_OPEN = 0x00400000,
            PRINTER_STATUS_ERROR = 0x00000002,
            PRINTER_STATUS_INITIALIZING = 0x00008000,
            PRINTER_STATUS_IO_ACTIVE = 0x00000100,
            PRINTER_STATUS_MANUAL_FEED = 0x00000020,
            PRINTER_STATUS_NO_TONER = 0x00040000,
            PRINTER_STATUS_NOT_AVAILABLE = 0x00001000,
            PRINTER_STATUS_OFFLINE = 0x00000080,
            PRINTER_STATUS_OUT_OF_MEMORY = 0x00200000,
            PRINTER_STATUS_OUTPUT_BIN_FULL = 0x00000800,
            PRINTER_STATUS_PAGE_PUNT = 0x00080000,
            PRINTER_STATUS_PAPER_JAM = 0x00000008,
            PRINTER_STATUS_PAPER_OUT = 0x00000010,
            PRINTER_STATUS_PAPER_PROBLEM = 0x00000040,
            PRINTER_STATUS_PAUSED = 0x00000001,
            PRINTER_STATUS_PENDING_DELETION = 0x00000004,
            PRINTER_STATUS_PRINTING = 0x00000400,
            PRINTER_STATUS_PROCESSING = 0x00004000,
            PRINTER_STATUS_TONER_LOW = 0x00020000,
            PRINTER_STATUS_USER_INTERVENTION = 0x00100000,
            PRINTER_STATUS_WAITING = 0x20000000,
            PRINTER_STATUS_WARMING_UP = 0x00010000
        }

        /// <summary>
        /// Returns 0 when the printer cannot be opened, when the size query gives nothing, or when
        /// `GetPrinter` fails, so `GetPrinterStatus` shows all of these cases as ready.
        /// </summary>
        internal static int GetPrinterStatusInt(string PrinterName)
        {
            int nStatus = 0;

            IntPtr hPrinter;
            // Zeroed defaults open the handle without asking for change rights, which is enough
            // for `GetPrinter`.
            PrinterSetting.PRINTER_DEFAULTS Default = new PrinterSetting.PRINTER_DEFAULTS();
            if (PrinterSetting.OpenPrinter(PrinterName, out hPrinter, ref Default))
            {
                int bufferSize = 0;
                // The first call only fills `bufferSize` with the size needed; the second call
                // below reuses the same variable for the returned count.
                PrinterSetting.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out bufferSize);
                if (bufferSize > 0)
                {
                    IntPtr pBuffer = Marshal.AllocHGlobal(bufferSize);
                    if (PrinterSetting.GetPrinter(hPrinter, 2, pBuffer, bufferSize, out bufferSize))
                    {
                        PRINTER_INFO_2 info2 = (PRINTER_INFO_2)Marshal.PtrToStructure(pBuffer, typeof(PRINTER_INFO_2));
                        nStatus = Convert.ToInt32(info2.Status);
                    }
                    // Freed whether or not the second `GetPrinter` call succeeded; the handle is
                    // closed right after.
                    Marshal.FreeHGlobal(pBuffer);
                }
                PrinterSetting.ClosePrinter(hPrinter);
            }
            return nStatus;
        }

    }
}
