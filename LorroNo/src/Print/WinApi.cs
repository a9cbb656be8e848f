/*
 * Small Win32 and WPF helpers: one hides a printer's queue window by its title, the other puts
 * text on the clipboard.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroNo.Print
{
    public static class WinApi
    {
        private const int SW_HIDE = 0;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        /// <summary>
        /// 隐藏打印机的打印队列窗口（窗口标题就是打印机名）
        /// </summary>
        public static void HidePrintQueueWindow(string printerName)
        {
            // A null class name matches any top-level window whose title equals the printer name.
            // If no such window exists, nothing happens.
            IntPtr hWnd = FindWindow(null, printerName);
            if (hWnd != IntPtr.Zero)
            {
                ShowWindow(hWnd, SW_HIDE);
            }
        }

        /// <summary>复制文本到剪贴板</summary>
        public static void SetText(string text)
        {
            // WPF's Clipboard must be called from an STA thread, such as the UI thread.
            System.Windows.Clipboard.SetText(text);
        }
    }
}
