/*
 * Starts the application in a fixed order: ensure a serial number is stored for the current user
 * (asking through RegWindow and quitting if none is given), migrate printer settings when the
 * migration service asks for it, start printer monitoring and the guard process, schedule the
 * daily update check, then show the main window. A thread-pool Timer polls the settings every ten
 * minutes and runs PerformAutoUpdate at most once a day in the configured hour. The
 * _autoUpdateRunning flag lets OnAutoUpdateChecked act only on checks started here. Both OnExit
 * and the update-download path call stopGuard, so the guard process does not relaunch the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using AutoUpdaterDotNET;
using log4net;
using log4net.Config;
using LorroNo.Print;
using LorroNo.PrintQueueMonitor;
using LorroNo.Services;
using Microsoft.Win32;

namespace LorroNo
{
    /// <summary>
    /// App.xaml 的交互逻辑：程序入口，按顺序启动各部分
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used both to find or kill running guard processes by name and to build the guard's exe
        /// path in the application folder.
        /// </summary>
        private const string GuardProcessName = "PrintKeepConsoleApp";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the SN value, which ReadSN reads and first
        /// start writes.
        /// </summary>
        private const string SettingKey = "SOFTWARE\\Zenvinix\\Setting";

        /// <summary>
        /// Assigned only near the end of OnStartup, so GetMainWindow returns null until then and
        /// callers use null-conditional access.
        /// </summary>
        private static MainWindow _mainWindow;
        private static Timer _autoUpdateTimer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first tick in the configured hour always qualifies.
        /// Later ticks that same day are skipped.
        /// </summary>
        private static DateTime _lastAutoUpdateDate;
        /// <summary>
        /// Set by PerformAutoUpdate and cleared by the AutoUpdater event handler, which may run on
        /// a different thread than the timer.
        /// </summary>
        private static volatile bool _autoUpdateRunning;

        static App()
        {
            // 日志配置随程序发布在 exe 旁，日志写到 我的文档\LorroNo\logs
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
        }

        public static ILog Logger { get; } = GetLogger(typeof(App));

        public static ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }

        public static MainWindow GetMainWindow()
        {
            return _mainWindow;
        }

        /// <summary>
        /// Because this awaits the migration, the main window is only created after migration has
        /// finished.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1. 授权 SN：注册表中没有时请用户填写（取消或不填则退出）
            if (string.IsNullOrEmpty(ReadSN()))
            {
                var regWindow = new RegWindow();
                // Cancelling, closing the dialog or leaving the text blank all end the app. The
                // return stops the later startup steps from running.
                if (regWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(regWindow.SN.Text))
                {
                    Shutdown();
                    return;
                }
                // CreateSubKey opens the key for writing, creating it first if it does not exist.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingKey))
                {
                    key.SetValue("SN", regWindow.SN.Text.Trim());
                }
            }

            // 2. 打印配置从 sys.ini 迁移到数据库
            var migrationService = new PrinterConfigMigrationService();
            if (migrationService.ShouldMigrate())
            {
                MigrationResult result = await migrationService.MigrateAsync();
                // Steps and errors are joined into one log line. For example, a success with steps
                // A and B logs the success prefix followed by "A；B".
                Logger.Info((result.IsSuccess ? "打印配置迁移完成：" : "打印配置迁移失败：") + string.Join("；", result.Steps.Concat(result.Errors)));
            }

            // 3. 打印机状态监控
            PrinterMonitor.run();

            // 4. 守护进程（程序意外退出时把它重新拉起）
            StartGuard();

            // 5. 每天在设置的时间自动检查更新
            AutoUpdater.CheckForUpdateEvent += OnAutoUpdateChecked;
            // The first check runs after one minute, then every ten minutes. That gives about six
            // ticks in each hour, and _lastAutoUpdateDate lets only the first of them act.
            _autoUpdateTimer = new Timer(state => CheckAutoUpdateSchedule(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));

            // 6. 主窗口（开机自启动时带 -m 参数，最小化启动）
            _mainWindow = new MainWindow();
            if (e.Args.Contains("-m"))
            {
                _mainWindow.WindowState = WindowState.Minimized;
            }
            // Making this the application's MainWindow with OnMainWindowClose means closing it
            // ends the app and triggers OnExit.
            MainWindow = _mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            _mainWindow.Show();
            // Navigation happens after Show, and IndexPage is cached by SetContentSource for later
            // visits.
            _mainWindow.SetContentSource("/Pages/IndexPage.xaml");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Monitoring and the queue are stopped first, then the guard is killed, so it does not
            // restart the app once it has exited.
            PrinterMonitor.stop();
            PrintQueueService.StopQueueMonitor();
            stopGuard();
            base.OnExit(e);
        }

        /// <summary>结束守护进程，使正常退出不会被它重新拉起</summary>
        public static void stopGuard()
        {
            // Every process with this name is killed, not only the one StartGuard launched.
            foreach (Process guard in Process.GetProcessesByName(GuardProcessName))
            {
                try
                {
                    guard.Kill();
                }
                catch (Exception ex)
                {
                    // A failure to kill one process is logged, and the loop continues with the
                    // rest.
                    Logger.Warn("结束守护进程失败：" + ex.Message);
                }
            }
        }

        /// <summary>立即执行一次自动更新，不看自动更新的开关和时间</summary>
        public static void TestPerformAutoUpdate()
        {
            // The flag is still set, so if an update is found OnAutoUpdateChecked downloads it and
            // exits the process.
            PerformAutoUpdate();
        }

        private static void StartGuard()
        {
            string guardPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuardProcessName + ".exe");
            // An already running guard is left alone and no second copy is started.
            if (Process.GetProcessesByName(GuardProcessName).Length > 0)
            {
                return;
            }
            if (!File.Exists(guardPath))
            {
                Logger.Warn("找不到守护进程：" + guardPath);
                return;
            }
            // Launched directly, without the shell and without a console window.
            Process.Start(new ProcessStartInfo(guardPath) { UseShellExecute = false, CreateNoWindow = true });
        }

        private static string ReadSN()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingKey, false))
            {
                // A missing key or value gives null, which OnStartup treats as unregistered.
                return key?.GetValue("SN")?.ToString();
            }
        }

        private static void CheckAutoUpdateSchedule()
        {
            // The enable setting must be exactly "True". The hour is compared with the local
            // clock, so "9" fires between 09:00 and 09:59, and a value such as 24 never fires.
            if (AppSettingHelper.GetSettingString("AutoUpdateEnable") == "True"
                && int.TryParse(AppSettingHelper.GetSettingString("AutoUpdateHour"), out int hour)
                && DateTime.Now.Hour == hour && _lastAutoUpdateDate != DateTime.Today)
            {
                // The date is recorded before checking, so a check that fails is not retried until
                // the next day.
                _lastAutoUpdateDate = DateTime.Today;
                PerformAutoUpdate();
            }
        }

        private static void PerformAutoUpdate()
        {
            Logger.Info("开始自动更新检查");
            // Set before Start so that the event handler recognises this check as automatic.
            _autoUpdateRunning = true;
            // 与设置页“检查更新”相同的更新地址
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The SN is sent empty when it is missing. The ticks value makes every request URL
            // distinct.
            AutoUpdater.Start($"https://updates.example/updates/AutoUpdater.php?sn={Uri.EscapeDataString(ReadSN() ?? string.Empty)}&version={Uri.EscapeDataString(version)}&t={DateTime.Now.Ticks}");
        }

        /// <summary>自动更新：有新版本时不再询问，直接下载安装并退出；设置页手动检查的结果由设置页处理</summary>
        private static void OnAutoUpdateChecked(UpdateInfoEventArgs args)
        {
            // Checks started from the settings page leave the flag false and are ignored here.
            if (!_autoUpdateRunning)
            {
                return;
            }
            // Cleared at once, so a later manual check is not handled as automatic.
            _autoUpdateRunning = false;
            if (args.Error != null)
            {
                Logger.Error("自动更新检查失败", args.Error);
                return;
            }
            if (!args.IsUpdateAvailable)
            {
                Logger.Info("自动更新：当前已是最新版本");
                return;
            }
            Logger.Info("自动更新：发现新版本 " + args.CurrentVersion);
            if (string.IsNullOrEmpty(AutoUpdater.ExecutablePath))
            {
                // When unset, AutoUpdater is given this process's entry assembly path as the
                // application executable.
                AutoUpdater.ExecutablePath = Assembly.GetEntryAssembly().Location;
            }
            // Only when the download succeeds are the guard and the queue monitor stopped. The
            // process then exits with code 0, so its files are no longer in use.
            if (AutoUpdater.DownloadUpdate(args))
            {
                stopGuard();
                PrintQueueService.StopQueueMonitor();
                Environment.Exit(0);
            }
        }
    }
}
