/*
 * Builds a settings page whose toggles and text box persist choices through AppSettingHelper as
 * the strings "True" and "False", or as raw text. The constructor reads every stored value back
 * into the controls. It also reads the current user's Run registry key to show whether start-up
 * launch is on. The check-for-update button builds a query URL and configures AutoUpdater.NET
 * before starting it. That configuration decides whether the update runs as administrator and
 * which program runs after the update, falling back to a generated batch file. Separate handlers
 * store the scheduled auto-update switch and hour, and change the operation password after
 * checking the old one.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LorroNo.Content
{
    /// <summary>
    /// SettingsSystem.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsSystem : UserControl
    {
        private static readonly log4net.ILog logger = App.GetLogger(typeof(SettingsSystem));

        public SettingsSystem()
        {
            InitializeComponent();
            //读取是有开启订单提醒
            OrderNoticeEnable.IsChecked = AppSettingHelper.GetSettingString("OrderNoticeEnable") == "True";

            //读取是否开启自动显示界面配置
            AutoOpenDisplayViewEnable.IsChecked = AppSettingHelper.GetSettingString("AutoOpenDisplayViewEnable") == "True";

            //读取是否开机自动启动
            try
            {
                // Opened writable only so the same call pattern as the handlers works; if the key
                // is missing, rKey is null, GetValue throws, and the catch shows the box
                // unchecked.
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                // The value name "LorroNo.exe" matches the name AutoStartEnable_Checked derives
                // from the executable path and the name AutoStartEnable_Unchecked deletes.
                AutoStartEnable.IsChecked = rKey.GetValue("LorroNo.exe") != null;
                rKey.Close();
            }
            catch (Exception)
            {
                AutoStartEnable.IsChecked = false;
            }

            //读取是否清空文件
            ClearFilesEnable.IsChecked = AppSettingHelper.GetSettingString("ClearFilesEnable") == "True";

            //本机邮箱地址
            EmailTextBox.Text = AppSettingHelper.GetSettingString("NotifyEmailAddress");

            // 订阅AutoUpdater.NET的事件
            AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;

            // 检查是否隐藏更新器
            if (MainWindow.HideUpdater)
            {
                // Hidden rather than Collapsed, so the button and its caption keep their space in
                // the layout.
                CheckUpdateBtn.Visibility = Visibility.Hidden;
                CheckUpdateTxt.Visibility = Visibility.Hidden;
            }

            // 初始化自动更新UI设置
            InitializeAutoUpdateUISettings();
        }

        private void OrderNoticeEnable_Checked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("OrderNoticeEnable", "True");
        }

        private void OrderNoticeEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("OrderNoticeEnable", "False");
        }

        private void AutoOpenDisplayViewEnable_Checked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("AutoOpenDisplayViewEnable", "True");
        }

        private void AutoOpenDisplayViewEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("AutoOpenDisplayViewEnable", "False");
        }

        private void AutoStartEnable_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取当前应用程序的可执行文件路径
                string appPath = AppDomain.CurrentDomain.BaseDirectory + "LorroNo.exe";
                // Without the executable in the base directory there is nothing to register, so
                // the box is reset and no registry write happens.
                if (!System.IO.File.Exists(appPath))
                {
                    AutoStartEnable.IsChecked = false;
                    return;
                }

                // 从路径中提取文件名
                string exeName = appPath.Substring(appPath.LastIndexOf("\\") + 1);

                // 打开启动注册表项
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                // CreateSubKey returns a writable key, so SetValue below works on either branch.
                if (rKey == null)
                {
                    // 如果注册表项不存在，创建它
                    rKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                }

                // 添加带-m参数的启动项
                rKey.SetValue(exeName, "\"" + appPath + "\" -m");
                // The stored command quotes the path so spaces survive and appends -m. For
                // example, a base directory of C:\Apps\ stores "C:\Apps\LorroNo.exe" -m under the
                // name LorroNo.exe.
                rKey.Close();
            }
            catch (Exception ex)
            {
                // Any registry or file failure is logged and the box is unchecked, so the UI does
                // not claim start-up is on.
                logger.Error("设置开机自动启动失败", ex);
                AutoStartEnable.IsChecked = false;
            }
        }

        private void AutoStartEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // 删除注册表的启动项
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (rKey != null)
                {
                    // Passing false means a missing value is not an error, so unchecking works
                    // even if the entry was never written.
                    rKey.DeleteValue("LorroNo.exe", false);
                }
                rKey?.Close();
            }
            catch (Exception)
            {
            }
        }

        private void ClearFilesEnable_Checked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("ClearFilesEnable", "True");
        }

        private void ClearFilesEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettingHelper.UpdateSettingString("ClearFilesEnable", "False");
        }

        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取机器码
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Zenvinix\\Setting", true);
                // Stays empty when the key or the SN value is missing; the inner catch keeps a
                // read failure from aborting the update check.
                string macCode = string.Empty;

                try
                {
                    if (rKey != null && rKey.GetValue("SN") != null)
                    {
                        macCode = rKey.GetValue("SN").ToString();
                    }
                }
                catch
                {
                }

                // 获取当前版本号
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Falls back to an empty version string; both query values go through
                // Uri.EscapeDataString so reserved characters cannot break the URL.
                string version = currentVersion != null ? currentVersion.ToString() : string.Empty;

                // 构建URL
                string timestamp = DateTime.Now.Ticks.ToString();
                // The tick count gives every request a distinct query string.
                string appUpdateUrl =
                    $"https://updates.example/updates/AutoUpdater.php?sn={Uri.EscapeDataString(macCode)}&version={Uri.EscapeDataString(version)}&t={timestamp}";

                // 配置AutoUpdater的更新行为
                ConfigureAutoUpdater();

                // 使用AutoUpdater检查更新
                AutoUpdaterDotNET.AutoUpdater.Start(appUpdateUrl);

                // The key is closed only after Start returns, since it is no longer needed once
                // the URL is built.
                if (rKey != null)
                {
                    rKey.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Error("检查更新时出错", ex);
                // Shown for five seconds; any failure from building the URL or starting the check
                // lands here.
                NotificationWindow.ShowNotificationWithDelay("错误", "检查更新时出错：" + ex.Message, "❌", 5);
            }
        }

        /// <summary>
        /// 配置AutoUpdater的行为，包括管理员权限判断和启动参数设置
        /// </summary>
        private void ConfigureAutoUpdater()
        {
            try
            {
                // 1. 配置管理员权限运行
                bool requiresAdmin = DetermineIfAdminRequired();
                // Evaluated on every manual check, so a moved install or changed folder
                // permissions are picked up each time.
                AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = requiresAdmin;

                // 2. 配置独立的更新处理程序
                string updateHandlerPath = GetUpdateHandlerPath();
                // This path is either a found handler executable, a generated batch file or, as a
                // last resort, a path in the system folder.
                AutoUpdaterDotNET.AutoUpdater.ExecutablePath = updateHandlerPath;

                // Removing before adding keeps repeated clicks from stacking handlers, so the exit
                // logic runs once per update.
                AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent -= AutoUpdater_ApplicationExitEvent;
                AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;

                AutoUpdaterDotNET.AutoUpdater.AppTitle = "云打印";
                // The constructor already subscribed this instance's handler; removing it first
                // leaves exactly one subscription from this instance after each click.
                AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent;
                AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;

                logger.Info($"AutoUpdater配置完成，更新后将启动独立处理程序: {updateHandlerPath}");
            }
            catch (Exception ex)
            {
                logger.Error("配置AutoUpdater时出错", ex);
            }
        }

        /// <summary>
        /// Static because it touches only process-wide services: it stops the guard, then the print
        /// queue monitor, then ends the process with exit code 0 so the updater can replace files.
        /// </summary>
        private static void AutoUpdater_ApplicationExitEvent()
        {
            logger.Info("应用程序因更新而退出");
            App.stopGuard();
            LorroNo.PrintQueueMonitor.PrintQueueService.StopQueueMonitor();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// 判断是否需要管理员权限来运行更新
        /// </summary>
        /// <returns>如果需要管理员权限返回true，否则返回false</returns>
        private bool DetermineIfAdminRequired()
        {
            try
            {
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // 检查是否在系统目录
                string[] systemDirectories = {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.System)
                };

                // Prefix match, ignoring case. For example, a base directory of C:\Program
                // Files\LorroNo\ starts with the Program Files path, so the result is true without
                // probing. Empty folder paths are skipped so they cannot match everything.
                foreach (string sysDir in systemDirectories)
                {
                    if (!string.IsNullOrEmpty(sysDir) && appDirectory.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info($"应用程序位于系统目录 {sysDir}，更新需要管理员权限");
                        return true;
                    }
                }

                // 检查写入权限
                try
                {
                    // A random eight-character name keeps the probe from clashing with real files;
                    // the probe is written and then removed.
                    string testFile = System.IO.Path.Combine(appDirectory, "write_test_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                    System.IO.File.WriteAllText(testFile, "test");
                    System.IO.File.Delete(testFile);
                    logger.Info($"应用程序目录 {appDirectory} 具有写入权限，更新不需要管理员权限");
                    // Only a successful write and delete returns false; any exception below, and
                    // any outer failure, returns true. Doubt therefore always resolves to running
                    // elevated.
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Info($"应用程序目录 {appDirectory} 没有写入权限，更新需要管理员权限");
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Warn($"测试目录写入权限时出错: {ex.Message}，默认需要管理员权限");
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("判断是否需要管理员权限时出错", ex);
                return true;
            }
        }

        /// <summary>
        /// 获取独立更新处理程序的路径
        /// </summary>
        /// <returns>更新处理程序的完整路径</returns>
        private string GetUpdateHandlerPath()
        {
            try
            {
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // 优先查找同目录下的LorroNoUpdate.exe
                string[] possiblePaths = {
                    System.IO.Path.Combine(appDirectory, "LorroNoUpdate.exe"),
                    System.IO.Path.Combine(appDirectory, "..", "LorroNoUpdate", "bin", "Debug", "LorroNoUpdate.exe"),
                    System.IO.Path.Combine(appDirectory, "..", "LorroNoUpdate", "bin", "Release", "LorroNoUpdate.exe")
                };

                // Candidates are tried in order: the same directory, then the sibling project's
                // Debug output, then its Release output. GetFullPath resolves the ".." segments
                // before the existence check.
                foreach (string path in possiblePaths)
                {
                    string fullPath = System.IO.Path.GetFullPath(path);
                    if (System.IO.File.Exists(fullPath))
                    {
                        logger.Info($"找到更新处理程序: {fullPath}");
                        return fullPath;
                    }
                }

                // 如果找不到独立处理程序，创建备用批处理文件
                logger.Warn("找不到LorroNoUpdate.exe，创建备用批处理文件");
                // Reached when none of the candidates exists; the outer catch takes the same
                // fallback after an unexpected error.
                return CreateFallbackBatch(appDirectory);
            }
            catch (Exception ex)
            {
                logger.Error("获取更新处理程序路径时出错", ex);
                return CreateFallbackBatch(AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        /// <summary>
        /// 创建备用批处理文件
        /// </summary>
        /// <param name="appDir">应用程序目录</param>
        /// <returns>批处理文件路径</returns>
        private string CreateFallbackBatch(string appDir)
        {
            try
            {
                string batchPath = System.IO.Path.Combine(appDir, "UpdateCompleted_fallback.bat");
                string appExe = System.IO.Path.Combine(appDir, "LorroNo.exe");

                // The script waits two seconds, then starts the main executable if it exists.
                // Otherwise it prints an error and pauses so the message stays visible. It
                // switches the console code page first so the Chinese echo text displays.
                string batchContent =
                    "@echo off\r\n" +
                    "chcp 936 >nul\r\n" +
                    "cd /d \"" + appDir + "\"\r\n" +
                    "echo 更新完成，正在启动程序...\r\n" +
                    "timeout /t 2 /nobreak >nul\r\n" +
                    "if exist \"" + appExe + "\" (\r\n" +
                    "    start \"\" \"" + appExe + "\"\r\n" +
                    "    echo 程序已启动\r\n" +
                    ") else (\r\n" +
                    "    echo 错误：找不到可执行文件 \"" + appExe + "\"\r\n" +
                    "    pause\r\n" +
                    ")\r\n" +
                    "exit /b 0";

                // Written in the GBK encoding so the bytes match the console code page set by the
                // script; any existing file of the same name is overwritten.
                System.IO.File.WriteAllText(batchPath, batchContent, System.Text.Encoding.GetEncoding("GBK"));
                logger.Info($"备用批处理文件已创建: {batchPath}");
                return batchPath;
            }
            catch (Exception ex)
            {
                logger.Error("创建备用批处理文件时出错", ex);
                // 最终备选方案
                string fallback = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe");
                logger.Info($"使用最终备选方案: {fallback}");
                // If even the batch file cannot be written, a program in the system folder becomes
                // the post-update executable, so the updater still gets a runnable path.
                return fallback;
            }
        }

        private void TestAutoUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                logger.Info("手动触发自动更新测试");

                // 直接强制执行自动更新流程，绕过所有设置检查
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Run on a thread-pool task so the UI stays responsive; the surrounding catch
                    // only covers starting the task, not errors raised inside
                    // TestPerformAutoUpdate.
                    App.TestPerformAutoUpdate();
                });
            }
            catch (Exception ex)
            {
                logger.Error("测试自动更新时出错", ex);
                NotificationWindow.ShowNotificationWithDelay("错误", "测试自动更新时出错：" + ex.Message, "❌", 5);
            }
        }

        private void Password_Click(object sender, RoutedEventArgs e)
        {
            //当前操作密码
            string oldPassword = AppSettingHelper.GetSettingString("OperationPassword");
            if (string.IsNullOrEmpty(oldPassword))
            {
                // An empty or missing stored password is replaced by a built-in default, so a
                // first change must enter that default.
                oldPassword = "123456";
            }

            PopWindow popWindow = new PopWindow("请输入原操作密码", PopInputType.PasswordBox, "确认", "取消");
            popWindow.ShowDialog();
            // DialogResult is nullable, so comparing with true treats closing the window the same
            // as cancelling.
            if (popWindow.DialogResult == true)
            {
                if (popWindow.GetValue() == oldPassword)
                {
                    PopWindow newPasswordWindow = new PopWindow("请输入新操作密码", PopInputType.PasswordBox, "确认", "取消");
                    newPasswordWindow.ShowDialog();
                    if (newPasswordWindow.DialogResult == true)
                    {
                        // The new value is stored as entered, with no confirmation step or length
                        // check; cancelling the second dialog leaves the old password in place.
                        AppSettingHelper.UpdateSettingString("OperationPassword", newPasswordWindow.GetValue());
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("您输入的密码不正确");
                }

            }
        }

        /// <summary>
        /// 加载本地图片
        /// </summary>
        /// <param name="imagePath">图片地址</param>
        /// <returns>BitmapImage</returns>
        private static BitmapImage GetImage(string imagePath)
        {
            // If the file does not exist, the BitmapImage is returned without BeginInit or
            // EndInit, so callers get an empty image instead of an exception.
            var image = new BitmapImage();
            if (File.Exists(imagePath))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is why the memory stream
                // can be disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                using (var stream = new MemoryStream(File.ReadAllBytes(imagePath)))
                {
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the bitmap read-only so it can be shared across threads.
                    image.Freeze();
                }
            }

            return image;
        }

        /// <summary>
        /// AutoUpdater.NET的检查更新事件处理器
        /// </summary>
        /// <param name="args">更新信息事件参数</param>
        private void AutoUpdater_CheckForUpdateEvent(AutoUpdaterDotNET.UpdateInfoEventArgs args)
        {
            // 确保在UI线程上执行
            if (!this.Dispatcher.CheckAccess())
            {
                // AutoUpdater.NET may raise the event off the UI thread; the handler re-enters
                // itself through a synchronous Invoke so the notification and form are created on
                // the UI thread.
                this.Dispatcher.Invoke(new Action(() => AutoUpdater_CheckForUpdateEvent(args)));
                return;
            }

            // 如果没有可用更新
            if (!args.IsUpdateAvailable)
            {
                NotificationWindow.ShowNotificationWithDelay("版本检查", "当前已是最新版本！", "✅", 3);
                return;
            }

            // 有可用更新，让AutoUpdater.NET显示更新窗口
            AutoUpdaterDotNET.AutoUpdater.AppTitle = "";
            // Shown only when an update exists. The title set in ConfigureAutoUpdater is replaced
            // just before the form is displayed.
            AutoUpdaterDotNET.AutoUpdater.ShowUpdateForm(args);
        }

        private void Email_TextBox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            string email = EmailTextBox.Text;
            // An exact empty string clears the stored address; whitespace-only text falls through
            // to the pattern check and fails it.
            if (email == string.Empty)//如果是空，则取消这个配置
            {
                AppSettingHelper.UpdateSettingString("NotifyEmailAddress", "");
            }
            else
            {
                string check = @"^\s*([A-Za-z0-9_-]+(\.\w+)*@([\w-]+\.)+\w{2,})\s*$";
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(check);
                if (regex.IsMatch(email))
                {
                    AppSettingHelper.UpdateSettingString("NotifyEmailAddress", email);
                }
                else
                {
                    System.Windows.MessageBox.Show("邮箱格式错误，请重新输入！");
                    // Invalid input is discarded rather than kept for correction, and nothing is
                    // saved.
                    EmailTextBox.Text = "";
                }
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        #region 自动更新UI初始化方法

        /// <summary>
        /// 初始化自动更新相关的UI设置
        /// </summary>
        private void InitializeAutoUpdateUISettings()
        {
            try
            {
                // 读取自动更新开关设置
                AutoUpdateEnable.IsChecked = AppSettingHelper.GetSettingString("AutoUpdateEnable") == "True";

                // 读取自动更新时间并设置ComboBox选中项
                string savedHour = AppSettingHelper.GetSettingString("AutoUpdateHour");
                // A missing hour is defaulted to "2" and written back, so later readers of the
                // setting see a value.
                if (string.IsNullOrEmpty(savedHour))
                {
                    savedHour = "2"; // 默认值
                    AppSettingHelper.UpdateSettingString("AutoUpdateHour", savedHour);
                }

                // 清除当前选择
                AutoUpdateTimeComboBox.SelectedItem = null;

                // 尝试通过遍历ComboBox项目来设置正确的选中项
                bool itemFound = false;
                // Matching compares each item's Tag as a string with the stored value, so the
                // stored hour must be written exactly as the Tag text; the cast assumes every item
                // is a ComboBoxItem with a non-null Tag.
                foreach (ComboBoxItem item in AutoUpdateTimeComboBox.Items)
                {
                    if (item.Tag.ToString() == savedHour)
                    {
                        AutoUpdateTimeComboBox.SelectedItem = item;
                        itemFound = true;
                        logger.Info($"设置自动更新时间ComboBox选中项: {savedHour}:00 - {item.Content}");
                        break;
                    }
                }

                // 如果没有找到对应的项目，默认选择凌晨2点
                if (!itemFound && AutoUpdateTimeComboBox.Items.Count > 0)
                {
                    foreach (ComboBoxItem item in AutoUpdateTimeComboBox.Items)
                    {
                        if (item.Tag.ToString() == "2")
                        {
                            AutoUpdateTimeComboBox.SelectedItem = item;
                            logger.Info($"使用默认自动更新时间: 2:00");
                            break;
                        }
                    }
                }

                // Logs savedHour even when the fallback item was chosen, so the logged hour can
                // differ from the selection.
                logger.Info($"自动更新UI设置初始化完成 - 开关: {AutoUpdateEnable.IsChecked}, 时间: {savedHour}:00");
            }
            catch (Exception ex)
            {
                logger.Error("初始化自动更新UI设置时出错", ex);
            }
        }

        /// <summary>
        /// 自动更新启用开关被选中
        /// </summary>
        private void AutoUpdateEnable_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检测是否需要管理员权限
                bool requiresAdmin = DetermineIfAdminRequired();

                // The prompt appears only when elevation would be needed; otherwise the switch is
                // saved without asking.
                if (requiresAdmin)
                {
                    // 需要管理员权限时，明确告知用户
                    var result = MessageBox.Show(
                        "检测到应用程序安装在系统目录或当前用户没有写入权限。\n\n" +
                        "启用自动更新后，更新过程将需要您主动授权管理员权限才能完成。\n\n" +
                        "您可以选择：\n" +
                        "• 点击\"确定\"：了解并开启自动更新\n" +
                        "• 点击\"取消\"：暂不开启自动更新\n\n" +
                        "注意：如果您选择开启，更新时系统会弹出UAC提示窗口，需要您点击\"是\"来授权。",
                        "自动更新权限提示",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    // Cancel unchecks the box and returns before anything is saved, so the stored
                    // value stays "False".
                    if (result == MessageBoxResult.Cancel)
                    {
                        // 用户取消开启，恢复开关状态
                        AutoUpdateEnable.IsChecked = false;
                        logger.Info("用户取消开启自动更新（需要管理员权限）");
                        return;
                    }

                    logger.Info("用户确认开启自动更新，需要管理员权限");
                }

                // 保存设置
                AppSettingHelper.UpdateSettingString("AutoUpdateEnable", "True");

                // 重新配置AutoUpdater以更新管理员权限设置
                AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = requiresAdmin;

                logger.Info($"自动更新已启用，管理员权限要求: {requiresAdmin}");
            }
            catch (Exception ex)
            {
                logger.Error("启用自动更新时出错", ex);
                // 出错时恢复开关状态
                AutoUpdateEnable.IsChecked = false;
            }
        }

        /// <summary>
        /// 自动更新启用开关被取消选中
        /// </summary>
        private void AutoUpdateEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // 保存设置
                AppSettingHelper.UpdateSettingString("AutoUpdateEnable", "False");

                logger.Info("自动更新已禁用");
            }
            catch (Exception ex)
            {
                logger.Error("禁用自动更新时出错", ex);
            }
        }

        /// <summary>
        /// 自动更新时间选择改变
        /// </summary>
        private void AutoUpdateTime_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (AutoUpdateTimeComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The Tag text is stored as the hour, the same format
                    // InitializeAutoUpdateUISettings compares against.
                    string selectedHour = selectedItem.Tag.ToString();
                    AppSettingHelper.UpdateSettingString("AutoUpdateHour", selectedHour);

                    logger.Info($"自动更新时间已设置为: {selectedHour}:00");
                }
            }
            catch (Exception ex)
            {
                logger.Error("设置自动更新时间时出错", ex);
            }
        }

        #endregion
    }
}
