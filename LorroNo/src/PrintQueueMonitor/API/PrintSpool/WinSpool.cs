/*
 * Declares the winspool calls and the JOB_INFO_2 layout used to watch a printer queue for job
 * changes, list its jobs, and pause, resume or delete them. The constants are the spooler and
 * DEVMODE flag values that the queue service tests or passes.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroNo.PrintQueueMonitor.API.PrintSpool
{
    /// <summary>
    /// winspool.drv 中监视、暂停、继续、删除打印作业用到的函数
    /// </summary>
    internal static class WinSpool
    {
        /// <summary>
        /// A notification filter that covers every job change (add, set, delete, write), so any job
        /// activity signals the change handle.
        /// </summary>
        public const uint PRINTER_CHANGE_JOB = 0x0000FF00;
        public const int JOB_CONTROL_PAUSE = 1;
        public const int JOB_CONTROL_RESUME = 2;
        public const int JOB_CONTROL_DELETE = 5;
        /// <summary>
        /// The status bit WaitUntilSpooled polls on; a job is priced only after this bit clears.
        /// </summary>
        public const int JOB_STATUS_SPOOLING = 0x00000008;
        /// <summary>
        /// These DM_ bits are tested against DEVMODE.dmFields. A field's value counts only when its
        /// bit is set.
        /// </summary>
        public const int DM_COPIES = 0x00000100;
        public const int DM_COLOR = 0x00000800;
        public const int DM_DUPLEX = 0x00001000;
        /// <summary>
        /// Returned by EnumJobs when the buffer became too small, which happens when jobs arrive
        /// between the sizing call and the read.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// Returns a handle that becomes signaled on matching changes, or INVALID_HANDLE_VALUE (-1)
        /// on failure.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern IntPtr FindFirstPrinterChangeNotification(IntPtr printer, uint filter, uint options, IntPtr notifyOptions);

        /// <summary>
        /// Must be called after each signal to reset the handle before waiting on it again.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindNextPrinterChangeNotification(IntPtr change, out uint changes, IntPtr notifyOptions, IntPtr notifyInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindClosePrinterChangeNotification(IntPtr change);

        /// <summary>
        /// With level 2 the buffer receives JOB_INFO_2 records. Calling it with a zero-size buffer
        /// only reports the size needed.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumJobs(IntPtr printer, int firstJob, int noJobs, int level, IntPtr jobs, int bufferSize, out int needed, out int returned);

        /// <summary>
        /// With level 0 and a null job pointer, only the command (pause, resume or delete) is
        /// applied.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr job, int command);
    }

    /// <summary>
    /// Field order and types must match the native JOB_INFO_2 exactly, because entries are read
    /// from the EnumJobs buffer at a stride of Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct JOB_INFO_2
    {
        public int JobId;
        public string pPrinterName;
        public string pMachineName;
        public string pUserName;
        public string pDocument;
        public string pNotifyName;
        public string pDatatype;
        public string pPrintProcessor;
        public string pParameters;
        public string pDriverName;
        /// <summary>
        /// Points into the same EnumJobs buffer, so it is valid only until that buffer is freed.
        /// </summary>
        public IntPtr pDevMode;
        public string pStatus;
        public IntPtr pSecurityDescriptor;
        public int Status;
        public int Priority;
        public int Position;
        public int StartTime;
        public int UntilTime;
        public int TotalPages;
        public int Size;
        // Submitted（SYSTEMTIME）
        public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        public int Time;
        public int PagesPrinted;
    }
}
