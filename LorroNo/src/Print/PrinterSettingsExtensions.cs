/*
 * Moves a printer's DEVMODE settings block between System.Drawing PrinterSettings and a plain byte
 * array. GetDevModeData takes a DEVMODE handle from the settings, locks it, copies the public part
 * plus the driver-private bytes, then frees the handle. SetDevModeData does the reverse from
 * bytes. Its IntPtr overload first copies a caller's handle into bytes, frees that handle, then
 * reuses the byte version. The native work sits in finally blocks after PrepareConstrainedRegions,
 * so a thread abort cannot cut in between getting a handle and freeing it.
 */
using LorroNo.PrintQueueMonitor.API.PrintSpool;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LorroNo.Print
{
    internal static class PrinterSettingsExtensions
    {
        /// <summary>
        /// 从PrinterSettings中获取DevMode
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static byte[] GetDevModeData(this System.Drawing.Printing.PrinterSettings settings)
        {
            byte[] buffer;
            //保证IntPtr被正确释放
            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // GetHdevmode hands back a new global handle that this method then owns, which is
                // why it is freed in the outer finally.
                IntPtr hDevMode = settings.GetHdevmode();
                try
                {
                    IntPtr pDevMode = NativeMethods.GlobalLock(hDevMode);
                    try
                    {
                        DEVMODE devMode = (DEVMODE)Marshal.PtrToStructure(pDevMode, typeof(DEVMODE));
                        // The length is the fixed part the driver reports plus the private driver
                        // data stored right after it; for example, dmSize 220 and dmDriverExtra
                        // 1000 copy 1220 bytes.
                        int length = devMode.dmSize + devMode.dmDriverExtra;
                        buffer = new byte[length];
                        Marshal.Copy(pDevMode, buffer, 0, length);
                    }
                    finally
                    {
                        // The unlock runs even if the copy throws, and always before the handle is
                        // freed.
                        NativeMethods.GlobalUnlock(hDevMode);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(hDevMode);
                }
            }
            return buffer;
        }
        /// <summary>
        /// 设置PrinterSettings的DevMode
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="data"></param>
        public static void SetDevModeData(this System.Drawing.Printing.PrinterSettings settings, byte[] data)
        {
            //保证IntPtr被正确释放
            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // The managed bytes are copied into fresh unmanaged memory because SetHdevmode
                // takes a handle, not an array.
                IntPtr hDevMode = Marshal.AllocHGlobal(data.Length);
                try
                {
                    //复制指针
                    Marshal.Copy(data, 0, hDevMode, data.Length);
                    // The structure is read back only to get the device name stored in the data.
                    DEVMODE devMode = (DEVMODE)Marshal.PtrToStructure(hDevMode, typeof(DEVMODE));
                    // When the settings name no printer, or hold the literal "Default printer",
                    // the name inside the data (at most 32 characters) becomes the printer name.
                    // This points the settings at the device the data came from.
                    if (string.IsNullOrEmpty(settings.PrinterName) || settings.PrinterName == "Default printer")
                    {
                        settings.PrinterName = devMode.dmDeviceName;
                    }

                    settings.SetHdevmode(hDevMode);
                }
                finally
                {
                    // The temporary block is freed once SetHdevmode returns, whether or not it
                    // threw.
                    Marshal.FreeHGlobal(hDevMode);
                }
            }
        }

        /// <summary>
        /// 设置DevMode,用于缩印等功能的支持
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="hDevMode"></param>
        public static void SetDevModeData(this System.Drawing.Printing.PrinterSettings settings, IntPtr hDevMode)
        {
            //保证IntPtr被正确释放
            RuntimeHelpers.PrepareConstrainedRegions();
            // The caller's hDevMode is freed below, so after this call it must not be used or
            // freed again. The bytes are copied out first and applied through the byte-array
            // overload after the constrained region ends.
            byte[] data;
            try { }
            finally
            {
                try
                {
                    //复制指针
                    IntPtr pDevMode = NativeMethods.GlobalLock(hDevMode);
                    try
                    {
                        DEVMODE devMode = (DEVMODE)Marshal.PtrToStructure(pDevMode, typeof(DEVMODE));
                        int length = devMode.dmSize + devMode.dmDriverExtra;
                        data = new byte[length];
                        Marshal.Copy(pDevMode, data, 0, length);

                    }
                    finally
                    {
                        NativeMethods.GlobalUnlock(hDevMode);

                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(hDevMode);
                }
            }
            SetDevModeData(settings, data);
        }
    }
}
