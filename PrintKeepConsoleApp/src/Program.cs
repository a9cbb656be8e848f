/*
 * Acts as a watchdog that checks a per-user registry flag every ten seconds and, unless the flag
 * is set, launches LorroNo.exe from this executable's own folder whenever no process named LorroNo
 * is running. Main holds the polling loop and picks the launch route by elevation, while
 * ExecuteDosCommand starts the target through a hidden cmd shell. Any failure in a pass is
 * swallowed, and the next pass retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using LorroNo;

namespace PrintKeepConsoleApp
{
    class Program
    {
        [DllImport("user32", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string win);
        [DllImport("user32", EntryPoint = "SetForegroundWindow")]
        private static extern IntPtr SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32", EntryPoint = "OpenIcon")]
        private static extern bool OpenIcon(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            // The count includes this process, so any second copy exits at once and only one
            // watchdog polls.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                return;
            }
            while (true)
            {
                // Any exception, such as a missing LorroNo.exe or a registry access error, is
                // discarded, and the loop goes on after the next sleep.
                try
                {
                    // The sleep runs before each check, so the first launch attempt comes no
                    // sooner than ten seconds after start.
                    Thread.Sleep(10000);
                    RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Zenvinix\\Setting", true);
                    bool isMultiInstance = false;
                    // Only the exact string "True" turns on multi-instance mode; a missing key, a
                    // missing value or any other text leaves it false.
                    if (key != null && key.GetValue("mutil_instance") != null && key.GetValue("mutil_instance").ToString() == "True")
                    {
                        isMultiInstance = true;
                    }
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (!isMultiInstance)
                    {
                        if (Process.GetProcessesByName("LorroNo").Length == 0)
                        {
                            IList<string> restartArgs = new List<string>();
                            restartArgs.Add("/restart");
                            // The elevated route passes /restart, but the cmd route below starts
                            // the executable with no arguments.
                            if (UACHelper.IsProcessElevated)
                            {
                                ProcessSupport.RunAsDesktopUser(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\LorroNo.exe", restartArgs.ToArray());
                            }
                            else
                            {
                                // The quotes keep a path with spaces intact when cmd parses it.
                                ExecuteDosCommand("\"" + Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\LorroNo.exe\"");
                            }
                        }
                    }
                    else
                    {
                        // Once the flag is set, the loop ends and the watchdog exits for good.
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void ExecuteDosCommand(string cmd)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = "cmd",
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                process.Start();
                StreamWriter streamWriter = process.StandardInput;
                // Starts reading stdout in the background so cmd is not blocked on its output; no
                // handler is attached, so the lines are dropped.
                process.BeginOutputReadLine();
                if (!string.IsNullOrEmpty(cmd))
                {
                    streamWriter.WriteLine(cmd);
                }
                // Closing stdin ends cmd's input, so cmd exits after the single command and
                // WaitForExit can return.
                streamWriter.Close();
                process.WaitForExit();
                process.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
