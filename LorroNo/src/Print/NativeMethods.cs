/*
 * Declares kernel32 and winspool P/Invoke entry points for locking global memory handles and for
 * calling a printer driver's DocumentProperties.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroNo.Print
{
    internal static class NativeMethods
    {
        /// <summary>
        /// GlobalLock returns a pointer to the memory behind a movable global handle, and each
        /// successful lock is paired with a GlobalUnlock.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>打开打印机驱动的首选项对话框（DM_IN_PROMPT）或读写 DevMode</summary>
        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string deviceName, IntPtr devModeOutput, IntPtr devModeInput, int mode);
    }
}
