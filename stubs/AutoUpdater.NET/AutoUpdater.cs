// 替代品：AutoUpdater.NET。真实库在本机的包源中没有，此处是自己写的实现，只含程序用到的成员：
// 读取更新源（AutoUpdater.NET 的 XML：<item><version>…</version><url>…</url></item>），与本程序版本比较，
// 下载更新包并启动（需要时以管理员身份），安装结束后启动 ExecutablePath。检查失败时 Error 带上异常。
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public delegate void ApplicationExitEventHandler();

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        /// <summary>更新源中的最新版本</summary>
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        /// <summary>更新包地址</summary>
        public string DownloadURL { get; set; }
        /// <summary>检查失败时的异常</summary>
        public Exception Error { get; set; }
    }

    public static class AutoUpdater
    {
        /// <summary>检查完成后触发</summary>
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        /// <summary>更新包已启动、程序应当退出时触发</summary>
        public static event ApplicationExitEventHandler ApplicationExitEvent;

        public static bool RunUpdateAsAdmin = true;

        /// <summary>更新安装结束后要启动的程序</summary>
        public static string ExecutablePath;

        /// <summary>更新提示框的标题</summary>
        public static string AppTitle;

        /// <summary>在后台读取更新源并与本程序版本比较，结果通过 CheckForUpdateEvent 告知</summary>
        public static void Start(string appCastUrl)
        {
            Version installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            // When CheckForUpdateEvent has no handler, this stub does nothing, unlike
            // AutoUpdater.NET, which then shows its own update dialog. Here the handler runs on a
            // thread-pool thread.
            Task.Run(() =>
            {
                UpdateInfoEventArgs args;
                try
                {
                    using (var client = new WebClient())
                    {
                        // Only the first item's version and url are read. Other appcast elements
                        // that AutoUpdater.NET reads, such as changelog and mandatory, are
                        // ignored.
                        XElement item = XDocument.Parse(client.DownloadString(appCastUrl)).Descendants("item").First();
                        args = new UpdateInfoEventArgs
                        {
                            CurrentVersion = ((string)item.Element("version")).Trim(),
                            DownloadURL = ((string)item.Element("url")).Trim(),
                            InstalledVersion = installed
                        };
                    }
                    args.IsUpdateAvailable = new Version(args.CurrentVersion) > installed;
                }
                catch (Exception ex)
                {
                    args = new UpdateInfoEventArgs { Error = ex, InstalledVersion = installed };
                }
                CheckForUpdateEvent?.Invoke(args);
            });
        }

        /// <summary>询问是否更新；确认后下载并启动更新包，然后触发 ApplicationExitEvent</summary>
        public static void ShowUpdateForm(UpdateInfoEventArgs args)
        {
            string message = string.Format("发现新版本 {0}（当前版本 {1}），是否立即下载并安装？", args.CurrentVersion, args.InstalledVersion);
            // A plain Yes/No message box is used here instead of AutoUpdater.NET's update form
            // with release notes.
            if (MessageBox.Show(message, string.IsNullOrEmpty(AppTitle) ? "软件更新" : AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                && DownloadUpdate(args))
            {
                ApplicationExitEvent?.Invoke();
            }
        }

        /// <summary>下载更新包到临时目录并启动，安装结束后再启动 ExecutablePath</summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).AbsolutePath));
            using (var client = new WebClient())
            {
                client.DownloadFile(args.DownloadURL, file);
            }
            string command = "/c start \"\" /wait \"" + file + "\"";
            if (!string.IsNullOrEmpty(ExecutablePath))
            {
                command += " & start \"\" \"" + ExecutablePath + "\"";
            }
            var startInfo = new ProcessStartInfo("cmd.exe", command)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = RunUpdateAsAdmin ? "runas" : string.Empty
            };
            try
            {
                return Process.Start(startInfo) != null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 用户在 UAC 提示中拒绝了管理员权限
                Trace.TraceWarning("启动更新包失败: " + ex.Message);
                return false;
            }
        }
    }
}
