/*
 * Starts a program with the desktop shell's user token, so a launcher running with administrator
 * rights can start a child without them. RunAsDesktopUser finds the shell window, opens the
 * process that owns it, duplicates that process's token as a primary token and passes it to
 * CreateProcessWithTokenW. QuoteArgument builds the command line. Every handle is closed in a
 * finally block, and the started process is not waited on.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LorroNo
{
    public static class ProcessSupport
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_DUPLICATE = 0x0002;
        // TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
        private const uint PRIMARY_TOKEN_ACCESS = 0x0008 | 0x0001 | 0x0002 | 0x0080 | 0x0100;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// 以桌面用户身份（复制资源管理器进程的令牌）启动程序，
        /// 使以管理员权限运行的守护进程启动的程序不再带管理员权限。
        /// </summary>
        public static void RunAsDesktopUser(string exePath, string[] args)
        {
            // GetShellWindow returns zero when there is no shell desktop window, so there is no
            // token to borrow.
            IntPtr shellWindow = GetShellWindow();
            if (shellWindow == IntPtr.Zero)
            {
                throw new InvalidOperationException("找不到桌面进程，无法以桌面用户身份启动：" + exePath);
            }
            GetWindowThreadProcessId(shellWindow, out uint shellProcessId);

            IntPtr shellProcess = IntPtr.Zero;
            IntPtr shellToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            try
            {
                // Query access is enough to open the token, and TOKEN_DUPLICATE is enough to copy
                // it.
                shellProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellProcessId);
                // Each step runs only if the previous one succeeded. Win32Exception() picks up the
                // last error of whichever call failed.
                if (shellProcess == IntPtr.Zero
                    || !OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken)
                    || !DuplicateTokenEx(shellToken, PRIMARY_TOKEN_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception();
                }

                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                // The program path is always quoted. For example, C:\p\x.exe with arguments a b
                // and c gives "C:\p\x.exe" "a b" c.
                var commandLine = new StringBuilder("\"" + exePath + "\" " + string.Join(" ", Array.ConvertAll(args, QuoteArgument)));
                // The child runs in the executable's own folder, with no logon or creation flags.
                if (!CreateProcessWithTokenW(primaryToken, 0, exePath, commandLine, 0, IntPtr.Zero, Path.GetDirectoryName(exePath), ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    throw new Win32Exception();
                }
                // The child's handles are not needed, so they are closed right away; the child
                // keeps running.
                CloseHandle(processInfo.hProcess);
                CloseHandle(processInfo.hThread);
            }
            finally
            {
                // Only handles that were actually obtained are closed, in reverse order of
                // opening.
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (shellProcess != IntPtr.Zero) CloseHandle(shellProcess);
            }
        }

        /// <summary>按 Windows 命令行的解析规则给一个参数加引号（含空格、制表符、引号或为空时）</summary>
        private static string QuoteArgument(string arg)
        {
            // Plain arguments pass unchanged. An empty string is always quoted as "" so it does
            // not vanish from the command line.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    // Backslashes are counted, not written, until the next character shows whether
                    // they precede a quote.
                    backslashes++;
                    continue;
                }
                // 引号前的反斜杠加倍，引号本身转义；其它位置的反斜杠原样保留
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them. For
            // example, C:\my dir\ becomes "C:\my dir\\", and a\"b becomes "a\\\"b".
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// The layout must match the native STARTUPINFOW, and cb is set to its marshalled size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string applicationName, StringBuilder commandLine, int creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
