/*
 * Runs the main page of a print client. It keeps a NettyCSharp connection to a server, registers
 * with the stored APPID and Code, and reacts to the business events that come back. Print and
 * pre-print events are deduplicated by task key, and each file is downloaded with retries and a
 * ten-minute URL cache. Images are then drawn through a PrintDocument, while office and PDF files
 * are converted and printed through PdfiumViewer; status goes to WebApi and completion is tracked
 * through OrderTaskQueue callbacks. Connection state sits in volatile fields shared by the
 * dispatcher, client callbacks and one static retry thread, and print-mode changes sit behind an
 * operation password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EventBus;
using LorroNo.Model;
using LorroNo.Print;
using LorroNo.PrintQueueMonitor;
using LorroNo.Repo;
using LorroNo.Services;
using NettyCSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;

namespace LorroNo.Pages
{
    /// <summary>
    /// IndexPage.xaml 的交互逻辑
    /// </summary>
    public partial class IndexPage : UserControl
    {
        private static readonly log4net.ILog logger = App.GetLogger(typeof(IndexPage));
        /// <summary>
        /// 配置连接的Netty服务端的ip
        /// </summary>
        public static System.Net.IPAddress Host = PlatformConfig.ResolveNettyAddress();

        /// <summary>
        /// 配置连接的Netty服务端的端口
        /// </summary>
        public static int Port = PlatformConfig.NettyPort;

        /// <summary>
        /// Bound as DataContext in the constructor; callers change its properties and then call
        /// NotifyChange so that the bindings refresh.
        /// </summary>
        private ViewModel viewModel;
        /// <summary>
        /// Can be replaced by ReconnectServer. For that reason the StartClient callback and
        /// HandleEvent compare against the current instance or its channel, so results from a
        /// discarded client are ignored.
        /// </summary>
        private NettyCSharp.NettyClient mClient;

        //自启动线程用于自动重新连接Netty服务器
        private static readonly object autoConnectLock = new object();
        /// <summary>
        /// Static, so a single retry thread serves the whole process. It finds the live page
        /// through App.GetMainWindow().IndexPage on every tick rather than holding this instance.
        /// </summary>
        private static Thread autoConnect;
        /// <summary>
        /// Each value maps to one status text, colour and button label in SetConnectionState. The
        /// handlers that enter AuthenticationFailed and KickedOff also clear _autoReconnect, so the
        /// retry thread leaves those states alone.
        /// </summary>
        private enum ConnectionState
        {
            Disconnected,
            Offline,
            Connecting,
            Registering,
            Connected,
            AuthenticationFailed,
            KickedOff,
            ServerError
        }

        /// <summary>
        /// Volatile because the retry thread and client callbacks read it off the UI thread. It is
        /// assigned only inside SetConnectionState, on the dispatcher.
        /// </summary>
        private volatile ConnectionState _connectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Cleared by an unauth or force_close registration reply, by the device-limit message and
        /// by logout. The status button, ReconnectServer and the page becoming visible after
        /// re-login set it again.
        /// </summary>
        private volatile bool _autoReconnect = true;
        /// <summary>
        /// Set by logout and by CheckLoginStatus when credentials are missing. While true,
        /// ConnectServer, HandleEvent and the retry thread all do nothing.
        /// </summary>
        private volatile bool _loggedOut = false;
        /// <summary>
        /// A 0/1 flag changed with Interlocked. It keeps a second ConnectServer call from starting
        /// a parallel StartClient while one is in flight, and the connect callback resets it.
        /// </summary>
        private int _connecting;
        /// <summary>
        /// Stamped just before the REG_EVENT is sent. The retry thread compares it with the clock
        /// to time out a registration that has no reply after 20 seconds.
        /// </summary>
        private DateTime _registrationStartedUtc;
        /// <summary>
        /// Built in the constructor and invoked from the connect callback once the channel is
        /// active. It re-reads APPID and Code each time, so changed credentials take effect on the
        /// next connection.
        /// </summary>
        Action onClientStart;
        /// <summary>
        /// Set around programmatic IsChecked writes in UpdatePrintModeUI. While it is set, the
        /// checkbox Changed handlers return early instead of re-entering ApplyPrintModeSettings.
        /// </summary>
        private bool _suppressPrintModeEvents;
        /// <summary>
        /// The sender id "Client:" plus APPID, set by onClientStart. Until the first registration
        /// attempt it is null, and every outgoing BizEvent uses it.
        /// </summary>
        private string key;
        private string code;
        /// <summary>
        /// Resolves a PrinterIndex to its stored settings (paper, tray, resolution, DevMode file).
        /// GetPrinterList also uses it to list the enabled settings.
        /// </summary>
        private readonly PrinterConfigService _printerConfigService;
        /// <summary>
        /// Holds the last floating window obtained from FloatWindow.GetInstance, so that logout,
        /// mode changes and MobileReceiverOff can close it.
        /// </summary>
        private FloatWindow floatWindow;
        /// <summary>
        /// Maps a file URL to its local path, so that a repeated URL (for example a pre-print
        /// followed by a print) skips the download. AddFileToCache drops entries older than ten
        /// minutes.
        /// </summary>
        private Dictionary<string, FileInfo> fileCache = new Dictionary<string, FileInfo>();
        /// <summary>
        /// 正在处理的任务（TaskId_事件类型），用于丢弃重复消息
        /// </summary>
        private List<string> taskQueue = new List<string>();

        /// <summary>
        /// The last successful result of GetPrinterList. It is reused for PrinterListCacheTtl, and
        /// after that only when a refresh throws.
        /// </summary>
        private List<PrinterInfo> _cachedPrinterList;
        private DateTime _printerListCacheTime = DateTime.MinValue;
        private static readonly TimeSpan PrinterListCacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static, so the count of consecutive failures is shared across page instances. A
        /// successful refresh resets it to zero, and it is only used in log text.
        /// </summary>
        private static int _printerListErrorStreak = 0;
        /// <summary>
        /// Case-insensitive set. It decides which downloads take the image path in HandleEvent and
        /// is checked again inside CheckImgFile.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".jfif", ".ico"
        };

        /// <summary>
        /// Win32 query used by IsInternetConnected. Only the boolean result is used; the flags are
        /// discarded.
        /// </summary>
        [DllImport("winInet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        /// <summary>
        /// Wires the page in this order: settings first, then the view model, then event bus
        /// registration and client creation, then a connection attempt if credentials exist, then
        /// the background jobs and exit handlers.
        /// </summary>
        public IndexPage()
        {
            InitializeComponent();
            // Runs before the panels can be updated, so a configuration with both modes off is
            // turned into scan mode before any UI shows it.
            SyncPrintModeSettings();
            _printerConfigService = new PrinterConfigService();
            MainWindow window = App.GetMainWindow();
            // Publishing this instance matters: HandleEvent drops events unless the main window's
            // IndexPage is this page, and the retry thread reaches the page the same way.
            if (window != null) window.IndexPage = this;
            viewModel = new ViewModel();
            DataContext = viewModel;
            // A single static slot, so only the last constructed page gets the closing callback
            // that deregisters from the event bus.
            MainWindow.onClosing = Window_Closing;
            // Registration lets the bus deliver BizEvents to the [EventSubscriber] method
            // HandleEvent. It happens before ConnectServer, so no early server message is missed.
            SimpleEventBus.GetDefaultEventBus().Register(this);
            //win服务端发来的消息
            mClient = new NettyCSharp.NettyClient(Host, Port);

            // Only refreshes the bindings when an APPID is already stored; the connection itself
            // is decided separately below.
            var appIdSetting = AppSettingHelper.GetSettingString("APPID");
            if (appIdSetting != null && appIdSetting != string.Empty)
            {
                viewModel.NotifyChange();
            }
            // The registration payload is built by string concatenation, so code and printMode are
            // inserted verbatim into the JSON. printMode is read at send time, so each reconnect
            // reports the current mode.
            onClientStart = () =>
            {
                var appId = AppSettingHelper.GetSettingString("APPID");
                key = "Client:" + appId;
                code = AppSettingHelper.GetSettingString("Code");

                logger.Info($"注册客户端 - APPID: {appId}, Code: {code}");

                // 获取当前打印模式，确保重连后模式设置一致
                var printMode = INI.PrintModeToken;
                mClient.SendMessage(new BizEvent(EventType.REG_EVENT, key, "Server V1.0.3", "{\"code\": \"" + code + "\",\"orderRetry\": true,\"printMode\": \"" + printMode + "\"}"));
            };
            // Connects only when both APPID and Code are non-empty. Otherwise the page waits for
            // the visibility handler or a manual reconnect to call ConnectServer.
            if (!string.IsNullOrEmpty(AppSettingHelper.GetSettingString("APPID")) && !string.IsNullOrEmpty(AppSettingHelper.GetSettingString("Code")))
            {
                ConnectServer();
            }
            // Starts the twelve-hourly cleanup of dated temp folders that downloadFile creates.
            ClearFilesJob();
            // Starts the OrderTaskQueue polling that later invokes the callbacks registered by
            // AddTaskStatusQueue.
            StartOrderTaskMonitor();
            // 启动打印队列监控
            PrintQueueService.StartQueueMonitor();
            //Exit
            Application.Current.Exit += (a, b) =>
            {
                // On application exit the static retry thread is aborted if it is still alive; the
                // finally block repeats the same check.
                try
                {
                    if (autoConnect != null)
                    {
                        if (autoConnect.IsAlive)
                        {
                            autoConnect.Abort();
                        }
                    }
                }
                catch (ThreadAbortException ex)
                {
                    logger.Error(ex);
                }
                finally
                {
                    if (autoConnect != null)
                    {
                        if (autoConnect.IsAlive)
                        {
                            autoConnect.Abort();
                        }
                    }
                }
            };
            //提供pdf打印预览的支持
            PdfiumResolver.Resolve += (s, e) =>
            {
                // Resolves the native library from an x64 or x86 subfolder of the current
                // directory according to process bitness, for example
                // CurrentDirectory\x64\pdfium.dll in a 64-bit process.
                e.PdfiumFileName = System.IO.Path.Combine(Environment.CurrentDirectory, (Environment.Is64BitProcess ? "x64" : "x86") + "\\pdfium.dll");
            };
            // Looks the COM ProgID up in the registry. A null type means it is not registered, and
            // the install hint is then shown.
            Type WpsType = Type.GetTypeFromProgID("KWps.Application");
            viewModel.WPSIsInstallVisibility = (WpsType == null) ? Visibility.Visible : Visibility.Collapsed;
            UpdatePrintModeUI();
        }

        /// <summary>
        /// Called when the page becomes visible. With either credential missing it marks the page
        /// logged out and navigates to the login page, and the caller then sees _loggedOut stay
        /// true.
        /// </summary>
        private void CheckLoginStatus()
        {
            string appId = AppSettingHelper.GetSettingString("APPID");
            string loginCode = AppSettingHelper.GetSettingString("Code");
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(loginCode))
            {
                _loggedOut = true;
                App.GetMainWindow().SetContentSource("/Pages/Login.xaml");
                return;
            }
            viewModel.NotifyChange();
        }

        /// <summary>
        /// Keeps the rule that at least one print mode is on by switching scan mode on when both
        /// are off. It also assumes this machine receives scan orders until a server reply says
        /// otherwise.
        /// </summary>
        private void SyncPrintModeSettings()
        {
            if (!INI.MobileScanEnable && !INI.PCSelfPrintingEnable)
                INI.MobileScanEnable = true;
            // 扫码订单只由本机专接接收，不受其它设备旧接单标记影响。
            var mainWindow = App.GetMainWindow();
            if (mainWindow != null)
                mainWindow.MobileReceiverActive = true;
        }

        /// <summary>
        /// Chooses between the scan panel and the PC panel. With scan mode on and this machine
        /// receiving, the scan panel shows; otherwise the PC panel shows with one of three texts,
        /// and the warning tag and checkbox states follow.
        /// </summary>
        private void UpdatePrintModeUI()
        {
            // Named elements can still be null when this runs early, so the method skips entirely
            // rather than touching them.
            if (ScanPrintPanel == null || PcInterceptPanel == null)
                return;

            bool mobile = INI.MobileScanEnable;
            bool pc = INI.PCSelfPrintingEnable;
            // With no main window, receiving is assumed true, so the scan panel is chosen whenever
            // scan mode is on.
            bool receivingScan = App.GetMainWindow()?.MobileReceiverActive ?? true;
            bool scanPrintMode = mobile && receivingScan;

            ScanPrintPanel.Visibility = scanPrintMode ? Visibility.Visible : Visibility.Collapsed;
            PcInterceptPanel.Visibility = scanPrintMode ? Visibility.Collapsed : Visibility.Visible;

            // Case one: scan is on but another machine receives. The footer then depends on
            // whether PC printing is also on, so the user is told whether this machine can still
            // print.
            if (!scanPrintMode && mobile && !receivingScan)
            {
                PcInterceptPanelTitle.Text = "扫码接单已在其他电脑";
                PcInterceptPanelTip.Text = pc
                    ? "该账号已有其他电脑登录并接管了扫码订单，本机暂不接收扫码订单；电脑直接打印不受影响。"
                    : "该账号已有其他电脑登录并接管了扫码订单，本机暂不接收扫码订单，也未开启电脑直接打印，请开启其中一种模式。";
                PcInterceptPanelFooter.Text = pc
                    ? "可在下方申请本机接单"
                    : "请先退出其他电脑后再申请本机接单";
            }
            else if (mobile)
            {
                PcInterceptPanelTitle.Text = "扫码自助打印准备中";
                PcInterceptPanelTip.Text = "正在准备接收扫码订单，请稍候。";
                PcInterceptPanelFooter.Text = "可在下方打印模式中调整";
            }
            else
            {
                PcInterceptPanelTitle.Text = "电脑直接打印";
                PcInterceptPanelTip.Text =
                    "顾客或店员在 WPS、Word、PDF、图片等任意软件中点打印（Ctrl+P 或「文件→打印」），弹窗扫码付款后自动出纸，无需上传文件。";
                PcInterceptPanelFooter.Text = "如需顾客扫码自助打印，请在下方打印模式中开启";
            }

            // The warning shows in exactly the case where scan mode is on and another machine has
            // taken the scan orders.
            bool showReceiverWarning = mobile && !receivingScan;
            if (MobileReceiverWarning != null)
            {
                MobileReceiverWarning.Visibility = showReceiverWarning
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (showReceiverWarning && MobileReceiverWarningText != null)
                {
                    MobileReceiverWarningText.Text = pc
                        ? "扫码订单由其他电脑接收，电脑直接打印不受影响。可申请切换到本机接单。"
                        : "扫码订单由其他电脑接收。请先退出其他电脑，再申请本机接单。";
                }
            }

            // Turns the scan checkbox text amber while the warning applies and back to the normal
            // dark colour otherwise.
            if (MobileScanCheck != null)
                MobileScanCheck.Foreground = showReceiverWarning
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(133, 100, 4))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 37, 41));
            if (MobileScanStateTag != null)
                MobileScanStateTag.Visibility = showReceiverWarning
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            if (showReceiverWarning && MobileScanStateText != null)
                MobileScanStateText.Text = "本机未接单";

            // The flag wraps the two IsChecked writes because setting them raises the Changed
            // handlers, which would otherwise start the password and confirmation flow.
            _suppressPrintModeEvents = true;
            if (MobileScanCheck != null) MobileScanCheck.IsChecked = mobile;
            if (PCSelfPrintingCheck != null) PCSelfPrintingCheck.IsChecked = pc;
            _suppressPrintModeEvents = false;
        }

        /// <summary>
        /// Updates the stored state and all status widgets together. It may be called from any
        /// thread because the work runs through the dispatcher.
        /// </summary>
        private void SetConnectionState(ConnectionState state)
        {
            // Invoke is synchronous, so a background caller blocks until the UI has applied the
            // new state, and _connectionState is updated on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                _connectionState = state;

                string text;
                // By default the button reads as a reconnect action and stays enabled; the cases
                // below override the label or disable the button.
                string buttonText = "重连";
                string colorHex;
                bool actionEnabled = true;

                switch (state)
                {
                    case ConnectionState.Offline:
                        text = "网络已断开，恢复后自动重试";
                        colorHex = "#B15B00";
                        break;
                    case ConnectionState.Connecting:
                        text = "正在连接";
                        colorHex = "#176BB4";
                        actionEnabled = false;
                        break;
                    case ConnectionState.Registering:
                        text = "正在验证账号";
                        colorHex = "#176BB4";
                        actionEnabled = false;
                        break;
                    case ConnectionState.Connected:
                        text = "已连接";
                        colorHex = "#218838";
                        buttonText = "已连接";
                        actionEnabled = false;
                        break;
                    case ConnectionState.AuthenticationFailed:
                        text = "通讯码错误，请重新登录";
                        colorHex = "#C12D3A";
                        buttonText = "重新登录";
                        break;
                    case ConnectionState.KickedOff:
                        text = "客户端已下线";
                        colorHex = "#C12D3A";
                        break;
                    case ConnectionState.ServerError:
                        text = "服务端暂时不可用，正在重试";
                        colorHex = "#B15B00";
                        break;
                    default:
                        text = "连接已断开，正在重试";
                        colorHex = "#B15B00";
                        break;
                }

                // BrushConverter turns the hex string into a brush, and the same brush colours the
                // text and the status light.
                var color = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString(colorHex);
                ConnectStatusText.Text = text;
                ConnectStatusText.Foreground = color;
                StatusLight.Fill = color;
                ConnectStatusButton.Content = buttonText;
                ConnectStatusButton.IsEnabled = actionEnabled;
                // Requesting the scan-order role needs a registered connection, so the button is
                // enabled only in Connected.
                RequestMobileReceiverButton.IsEnabled = state == ConnectionState.Connected;
                RequestMobileReceiverButton.ToolTip = state == ConnectionState.Connected ? null : "连接成功后才能申请本机接单";
            });
        }

        /// <summary>窗口关闭时取消事件总线订阅。</summary>
        private void Window_Closing()
        {
            // Removes the page from the event bus so that HandleEvent no longer receives events
            // after the window closes.
            SimpleEventBus.GetDefaultEventBus().Deregister(this);
        }

        /// <summary>
        /// 连接服务器并在连接成功后注册客户端。
        /// </summary>
        public void ConnectServer()
        {
            // AutoConnectTask returns the existing thread after the first call, so this assignment
            // keeps the same thread; it only ensures the retry loop is running before any early
            // return.
            autoConnect = AutoConnectTask();

            // No attempt while logged out, while reconnect is disabled, or while the current
            // client is already active.
            if (_loggedOut || !_autoReconnect || mClient.isActive()) return;
            // Without network the state becomes Offline and the retry thread tries again five
            // seconds later.
            if (!IsInternetConnected())
            {
                SetConnectionState(ConnectionState.Offline);
                return;
            }
            // Claims the flag atomically; if another attempt already holds it, this call returns
            // without touching the client.
            if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0) return;

            // Captures the client instance, so the callback can tell if ReconnectServer swapped
            // mClient in the meantime.
            var client = mClient;
            SetConnectionState(ConnectionState.Connecting);
            logger.Info("正在连接服务器...");
            // The callback receives the connect result. On success it moves to Registering and
            // sends REG_EVENT, and the server reply is handled as a REG_EVENT in HandleEvent.
            client.StartClient(success =>
            {
                // Released first, so that any exit path of the callback lets the next attempt
                // proceed.
                Interlocked.Exchange(ref _connecting, 0);
                // Discards the result if the page logged out, the client was replaced, or
                // reconnect was disabled while connecting; a connection that did succeed is closed
                // so it does not linger.
                if (_loggedOut || client != mClient || !_autoReconnect)
                {
                    if (success) client.Close();
                    return;
                }
                // A failed connect is shown as Disconnected, or as Offline when the network check
                // also fails; the retry thread handles the next attempt.
                if (!success || !client.isActive())
                {
                    logger.Warn("连接服务器失败，将自动重试");
                    SetConnectionState(IsInternetConnected() ? ConnectionState.Disconnected : ConnectionState.Offline);
                    return;
                }
                // Registration timing starts here; the retry thread closes the channel if no
                // REG_EVENT reply arrives within 20 seconds.
                _registrationStartedUtc = DateTime.UtcNow;
                SetConnectionState(ConnectionState.Registering);
                onClientStart();
            });
        }

        /// <summary>
        /// 事件总线：处理服务端发来的业务事件
        /// </summary>
        /// <param name="bizEvent"></param>
        [EventSubscriber]
        public void HandleEvent(BizEvent bizEvent)
        {
            // 本地已登出后 Netty 仍可能回调，须在此防护
            if (_loggedOut || App.GetMainWindow().IndexPage != this || !mClient.IsCurrentChannel(bizEvent.SourceChannel)) return;
            // The lambda is invoked immediately, so processing is synchronous with the delivering
            // call. Its try/finally lets every early return release the task key.
            new Action(() =>
            {
                // Stays null for non-print events and for messages without a file list, so the
                // finally block removes nothing in those cases.
                string taskKey = null;
                try
                {
                    var message = bizEvent.content;
                    logger.Info($"打印消息：{RedactSignedUrls(bizEvent.ToString())}");
                    logger.Debug($"处理业务事件: {RedactSignedUrls(bizEvent.ToString())}");
                    // One repository is shared by every file of this message and by the EndPrint
                    // handlers that update rows afterwards.
                    var orderRepository = new OrderRepository();
                    if (bizEvent.eventType == EventType.PRINT_EVENT || bizEvent.eventType == EventType.PREPRINT_EVENT)
                    {
                        List<PrintFileNum> prefilenum = null;
                        // Only a pre-print gathers per-file page counts, and they are sent back in
                        // one "success" reply after the loop.
                        if (bizEvent.eventType == EventType.PREPRINT_EVENT)
                        {
                            prefilenum = new List<PrintFileNum>();
                        }
                        // A message whose List is null is ignored with no reply and no dedup
                        // entry.
                        Message msg = Newtonsoft.Json.JsonConvert.DeserializeObject<Message>(message);
                        if (msg.List == null)
                        {
                            return;
                        }
                        // The key joins the task id with the numeric event type, for example "T1_"
                        // plus the PRINT_EVENT value. A print and a pre-print of the same task are
                        // therefore tracked separately.
                        taskKey = msg.TaskId + "_" + ((int)bizEvent.eventType);
                        // The key stays in taskQueue only while this message is being processed,
                        // because the finally block removes it. A repeat arriving during
                        // processing is dropped, and a repeat arriving afterwards is processed
                        // again.
                        if (taskQueue.Contains(taskKey))
                        {
                            logger.Info("小程序重复发送消息" + taskKey);
                            return;
                        }
                        taskQueue.Add(taskKey);
                        if (bizEvent.eventType == EventType.PRINT_EVENT)
                        {
                            // Assigns a PrinterIndex to every file before any download, so that
                            // both the order rows and the printer config lookups below use the
                            // matched configuration.
                            SetPrinterIndex(msg.List, msg.PrinterName, msg.yunprint_type, msg.PrinterIndex);
                            //订单接收指令
                            var recvJson = JsonConvert.SerializeObject(new RespMessage<string>()
                            {
                                TaskId = msg.TaskId,
                                Result = "OrderRecv",
                                Data = msg.OrderId
                            });
                            // Acknowledges receipt to the sender (bizEvent.from) before any
                            // download or printing, with the order id as data.
                            mClient.SendMessage(new BizEvent(EventType.PRINT_EVENT, key, bizEvent.from, recvJson));
                            logger.Info($"已收到订单{msg.TaskId}的打印指令");
                            // Status sync failures are swallowed here and at every other
                            // SyncPrintStatus call, so reporting never stops printing.
                            try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { client_received = true, client_received_time = DateTime.Now }); } catch { }

                            // 弹出打印任务接收通知
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    string title = "收到新的打印任务";
                                    string content = $"订单号: {msg.OrderId}\n打印机: {msg.PrinterName}\n文件数量: {msg.List?.Count ?? 0}";
                                    // Shows a notification that stays for 3 seconds and names the
                                    // order, the printer and the file count.
                                    NotificationWindow.ShowNotificationWithDelay(title, content, "🖨️", 3);
                                    logger.Debug($"显示打印任务通知 - 订单: {msg.OrderId}, 任务: {msg.TaskId}");
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("显示打印任务通知时出错", ex);
                                }
                            }));
                        }
                        // Files are handled in order. A download or image-validation failure
                        // returns from the whole message, so files earlier in the list may already
                        // be printed while later ones are never tried.
                        foreach (var printFile in msg.List)
                        {
                            OrderModel order = new OrderModel();
                            // For a pre-print the order object keeps its defaults, because only
                            // the print paths save it.
                            if (bizEvent.eventType == EventType.PRINT_EVENT)
                            {
                                // The returned name replaces the file name, so the order row, the
                                // job document name and PreMarkPrinting all use the name
                                // registered with the print-queue exclusion.
                                printFile.fileName = PrintQueueService.AddExcludePrintMobileTask(msg.OrderId, printFile.fileName);
                                order.TaskId = msg.TaskId;
                                order.Color = Convert.ToInt32(printFile.is_color);
                                order.Copies = printFile.sum;
                                order.FileId = printFile.FileId;
                                order.Duplex = printFile.is_double;
                                order.FileName = printFile.fileName;
                                order.FileUrl = printFile.FileUrl;
                                // -1 marks a row not yet sent; it is set to Printing just before
                                // the row is inserted.
                                order.Status = -1;
                                order.OrderId = msg.OrderId;
                                order.PrinterIndex = printFile.PrinterIndex;
                                order.PrinterName = msg.PrinterName;
                                order.PaperSizeKind = printFile.PaperSizeKind;
                                order.CreateTime = DateTime.Now.ToString("s");
                            }
                            // Returns the cached path for a URL seen in the last ten minutes;
                            // otherwise it downloads with retries and returns null after the last
                            // failed attempt.
                            string file = downloadFile(printFile.FileUrl);
                            // Reports DownloadFail with the file name to the sender and stops the
                            // message; the original event type is echoed so the sender can match
                            // the reply.
                            if (file == null)
                            {
                                logger.Error("文件下载失败");
                                try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { print_success = false, error_code = "E-DOWNLOAD-FAIL", error_message = "文件下载失败" }); } catch { }
                                var respJson = Newtonsoft.Json.JsonConvert.SerializeObject(new RespMessage<string>()
                                {
                                    TaskId = msg.TaskId,
                                    Result = "DownloadFail",
                                    Data = printFile.fileName
                                });
                                mClient.SendMessage(new BizEvent(bizEvent.eventType, key, bizEvent.from, respJson));
                                return;
                            }
                            // Lowercased extension of the local file, which picks between the
                            // image path and the document path below.
                            string ext = Path.GetExtension(file).ToLowerInvariant();
                            if (ImageExtensions.Contains(ext))
                            {
                                // Checks the file's existence, its leading bytes and that it loads
                                // through GDI+. A failure sends InvalidImage, and the log includes
                                // size and leading bytes.
                                if (!CheckImgFile(file))
                                {
                                    var invalidMeta = DescribeLocalFile(file);
                                    logger.Error($"图片文件校验失败: url={RedactSignedUrls(printFile.FileUrl)}, path={file}, meta={invalidMeta}");
                                    try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { print_success = false, error_code = "E-INVALID-IMAGE", error_message = "图片文件无效" }); } catch { }
                                    var respJson = Newtonsoft.Json.JsonConvert.SerializeObject(new RespMessage<string>()
                                    {
                                        TaskId = msg.TaskId,
                                        Result = "InvalidImage",
                                        Data = printFile.fileName
                                    });
                                    mClient.SendMessage(new BizEvent(bizEvent.eventType, key, bizEvent.from, respJson));
                                    return;
                                }
                                // A pre-printed image counts as one page and previews at its
                                // original URL; it is cached so that the later print reuses the
                                // download.
                                if (bizEvent.eventType == EventType.PREPRINT_EVENT)
                                {
                                    AddFileToCache(printFile.FileUrl, file);
                                    if (prefilenum != null)
                                    {
                                        prefilenum.Add(new PrintFileNum { FileId = printFile.FileId, num = 1, PreViewUrl = printFile.FileUrl });
                                    }
                                    logger.Info("预打印图片已缓存: " + RedactSignedUrls(printFile.FileUrl));
                                    continue;
                                }
                                logger.Info("打印：" + RedactSignedUrls(printFile.FileUrl));
                                AddFileToCache(printFile.FileUrl, file);

                                // The document is disposed at the end of this block, and the image
                                // loaded below is disposed after Print returns.
                                using (PrintDocument printDocument = new PrintDocument())
                                {
                                    // Looks the config up by the PrinterIndex from
                                    // SetPrinterIndex. When it is missing, this file is skipped
                                    // with only a log line and no reply, and the loop moves on.
                                    var printerConfig = _printerConfigService.GetPrinterSetting(printFile.PrinterIndex);
                                    if (printerConfig == null)
                                    {
                                        logger.Error("找不到打印机配置：" + printFile.PrinterIndex);
                                        continue;
                                    }
                                    var paperSizeName = printerConfig.PaperSize;
                                    var paperSourceName = printerConfig.PaperSource;
                                    // The stored PaperSizeKind becomes the configured paper name
                                    // rather than the value from the message.
                                    order.PaperSizeKind = paperSizeName;
                                    // The printer named in the message is used, not the one stored
                                    // in the config; the config only supplies paper, tray,
                                    // resolution and DevMode.
                                    printDocument.PrinterSettings.PrinterName = msg.PrinterName;
                                    // PrintFileName is set to the local path; it only matters if
                                    // the settings print to a file.
                                    printDocument.PrinterSettings.PrintFileName = file;

                                    // 尝试应用完整的DevMode配置
                                    bool devModeApplied = false;
                                    // A DevMode file, when configured and readable, replaces the
                                    // whole device setup, and the fallbacks below are then
                                    // skipped. A read or apply error is logged and the fallbacks
                                    // run instead.
                                    try
                                    {
                                        var devModeFileName = printerConfig.DevModeFileName;
                                        if (devModeFileName != null && devModeFileName != string.Empty)
                                        {
                                            // Reads a saved DEVMODE blob from the configured file
                                            // through the project's HdevmodeHelper.
                                            var devmode = HdevmodeHelper.GetDevmodeFromFile(devModeFileName);

                                            // 使用扩展方法设置完整的DevMode数据
                                            printDocument.PrinterSettings.SetDevModeData(devmode);
                                            // Set only after SetDevModeData returns; an exception
                                            // before this point leaves it false.
                                            devModeApplied = true;
                                            logger.Info("已应用打印机预设（DevMode），将忽略系统中的纸张/纸盒/分辨率/颜色/边距设置，完全按预设打印。");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error is logged with its message and the exception;
                                        // printing continues with the manual settings.
                                        logger.Error($"设置打印机DevMode配置失败: {ex.Message}", ex);
                                    }

                                    // 无 DevMode 时兜底：手动设置纸张大小
                                    if (!devModeApplied && paperSizeName != string.Empty)
                                    {
                                        // Matches by exact, case-sensitive paper name. With no
                                        // match, the printer's default paper stays.
                                        foreach (PaperSize paper in printDocument.PrinterSettings.PaperSizes)
                                        {
                                            if (paper.PaperName == paperSizeName)
                                            {
                                                printDocument.DefaultPageSettings.PaperSize = paper;
                                                break;
                                            }
                                        }
                                    }

                                    // 无 DevMode 时兜底：手动设置纸张来源
                                    PaperSource settingPaperSource = null;
                                    // The tray is found by exact source name and kept in
                                    // settingPaperSource, so the PrintPage handler can apply it
                                    // again on every page.
                                    if (!devModeApplied && paperSourceName != string.Empty)
                                    {
                                        foreach (PaperSource item in printDocument.PrinterSettings.PaperSources)
                                        {
                                            if (item.SourceName == paperSourceName)
                                            {
                                                printDocument.DefaultPageSettings.PaperSource = item;
                                                settingPaperSource = item;
                                                break;
                                            }
                                        }
                                    }

                                    // 无 DevMode 时兜底：手动设置分辨率
                                    int resolutionX = printerConfig.ResolutionX;
                                    // The three resolution fields select one of two modes: kind 0
                                    // with positive X and Y means a custom target, while a
                                    // negative kind names a predefined PrinterResolutionKind
                                    // value.
                                    int resolutionY = printerConfig.ResolutionY;
                                    int resolutionKind = printerConfig.ResolutionKind;

                                    PrinterResolution settingPrinterResolution = null;
                                    // Custom mode picks the closest supported resolution by the
                                    // sum of the X and Y differences.
                                    if (!devModeApplied && resolutionKind == 0 && resolutionX > 0 && resolutionY > 0)
                                    {
                                        // 自定义分辨率：尝试找最接近的
                                        PrinterResolution bestMatch = null;
                                        // Starts at Int32.MaxValue, so the first listed resolution
                                        // always becomes the initial best match.
                                        int minDiff = Int32.MaxValue;

                                        foreach (PrinterResolution reso in printDocument.PrinterSettings.PrinterResolutions)
                                        {
                                            int diffX = Math.Abs(reso.X - resolutionX);
                                            int diffY = Math.Abs(reso.Y - resolutionY);
                                            int diff = diffX + diffY;

                                            // For a wanted 600x600 with 300x300 then 600x600
                                            // available: 300x300 first scores 600 and becomes
                                            // best, then 600x600 scores 0 and the exact-match test
                                            // below stops the loop with it.
                                            if (diff < minDiff)
                                            {
                                                minDiff = diff;
                                                bestMatch = reso;
                                            }

                                            // 找到完全匹配直接使用
                                            if (reso.X == resolutionX && reso.Y == resolutionY)
                                            {
                                                bestMatch = reso;
                                                break;
                                            }
                                        }

                                        // bestMatch stays null only when the printer lists no
                                        // resolutions, and the driver default then stays.
                                        if (bestMatch != null)
                                        {
                                            printDocument.DefaultPageSettings.PrinterResolution = bestMatch;
                                            settingPrinterResolution = bestMatch;
                                            logger.Debug($"设置自定义分辨率: 期望({resolutionX}x{resolutionY}) -> 实际({bestMatch.X}x{bestMatch.Y})");
                                        }
                                    }
                                    else if (!devModeApplied && resolutionKind < 0)
                                    {
                                        // 使用预定义分辨率
                                        foreach (PrinterResolution reso in printDocument.PrinterSettings.PrinterResolutions)
                                        {
                                            // Negative kinds are compared with the enum's integer
                                            // values (for example -4 for High); the first
                                            // resolution of that kind wins.
                                            if ((int)reso.Kind == resolutionKind)
                                            {
                                                printDocument.DefaultPageSettings.PrinterResolution = reso;
                                                settingPrinterResolution = reso;
                                                logger.Debug($"设置预定义分辨率: Kind={resolutionKind}, 实际({reso.X}x{reso.Y})");
                                                break;
                                            }
                                        }
                                    }

                                    // is_double is cast straight to the Duplex enum, so the
                                    // message must carry the enum's integer value (1 for Simplex).
                                    printDocument.PrinterSettings.Duplex = (Duplex)printFile.is_double;
                                    // Convert.ToInt16 throws OverflowException above 32767 copies,
                                    // and the outer catch then ends the whole message.
                                    printDocument.PrinterSettings.Copies = Convert.ToInt16(printFile.sum);
                                    //颜色
                                    if (!devModeApplied || printerConfig.ColorOverridePreset)
                                    {
                                        // Colour from the message applies without DevMode, or with
                                        // DevMode when the config sets ColorOverridePreset.
                                        printDocument.DefaultPageSettings.Color = printFile.is_color;
                                    }
                                    //无边距
                                    if (!devModeApplied)
                                    {
                                        // Zero margins only without DevMode; the PrintPage handler
                                        // also sets zero margins per page.
                                        printDocument.PrinterSettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                                    }

                                    // Loaded once and reused on every PrintPage call; it is
                                    // disposed after Print returns.
                                    System.Drawing.Image img = System.Drawing.Image.FromFile(file);

                                    //逐页设置打印颜色
                                    printDocument.QueryPageSettings += (sender, e) =>
                                    {
                                        // Repeats the colour decision per page, because page
                                        // settings can be reset between pages.
                                        if (!devModeApplied || printerConfig.ColorOverridePreset)
                                        {
                                            e.PageSettings.Color = printFile.is_color;
                                        }
                                    };

                                    printDocument.PrintPage += (sender, e) =>
                                    {
                                        // Converts pixels to hundredths of an inch: a 2400-pixel
                                        // width at 300 dpi gives 2400/300*100 = 800.
                                        float widthHundredthInch = img.Width / img.HorizontalResolution * 100;
                                        float heightHundredthInch = img.Height / img.VerticalResolution * 100;
                                        // 使用可打印区域计算方向，不使用纸张完整尺寸。
                                        float printableWidth = e.PageSettings.PrintableArea.Width;
                                        // PrintableArea is used rather than the full paper size,
                                        // so the fit ignores the unprintable border.
                                        float printableHeight = e.PageSettings.PrintableArea.Height;
                                        // When the driver reports no printable area, it is
                                        // estimated as paper size minus twice the hard margin,
                                        // rounded up; for example 827 - ceil(2*12.5) = 802.
                                        if (printableWidth <= 0 || printableHeight <= 0)
                                        {
                                            printableWidth = e.PageSettings.PaperSize.Width - (float)Math.Ceiling(e.PageSettings.HardMarginX * 2);
                                            printableHeight = e.PageSettings.PaperSize.Height - (float)Math.Ceiling(e.PageSettings.HardMarginY * 2);
                                        }
                                        //计算竖版的ratio
                                        float ratio = Math.Min(printableWidth / widthHundredthInch, printableHeight / heightHundredthInch);
                                        //计算横版的ratio
                                        float verticalWidthRatio = Math.Min(printableHeight / widthHundredthInch, printableWidth / heightHundredthInch);
                                        // Compares the scale factor with the image upright against
                                        // the factor with the page turned, and picks the
                                        // orientation that lets the image be larger.
                                        e.PageSettings.Landscape = verticalWidthRatio > ratio;
                                        // Zero margins for the page, so that GetRectangle
                                        // positions the image only against the printable area.
                                        e.PageSettings.Margins = new Margins(0, 0, 0, 0);
                                        // 每页都应用纸源/分辨率，避免页间切换走错纸盒或错纸
                                        if (settingPaperSource != null)
                                        {
                                            e.PageSettings.PaperSource = settingPaperSource;
                                        }
                                        if (settingPrinterResolution != null)
                                        {
                                            e.PageSettings.PrinterResolution = settingPrinterResolution;
                                        }
                                        // isFull = true scales the image up or down to fit the
                                        // printable area, centred and keeping its proportions.
                                        Rectangle destRect = GetRectangle(e.PageSettings, widthHundredthInch, heightHundredthInch, true);
                                        // Makes a bitmap with the same pixel size tagged with the
                                        // device dpi; it is disposed right after drawing.
                                        Bitmap printBitmap = changeResolution(img, e.Graphics.DpiX, e.Graphics.DpiY);
                                        // Clears to white before drawing, so any area the image
                                        // does not cover prints blank.
                                        e.Graphics.Clear(System.Drawing.Color.White);
                                        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                        e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                        // Clipping to the printable rectangle is skipped when it
                                        // has no size.
                                        Rectangle clipRect = GetPrintableAreaRectangle(e.PageSettings);
                                        if (clipRect.Width > 0 && clipRect.Height > 0)
                                        {
                                            e.Graphics.SetClip(clipRect);
                                        }
                                        e.Graphics.DrawImage(printBitmap, destRect);
                                        printBitmap.Dispose();
                                        // Each image is one page.
                                        e.HasMorePages = false;
                                    };

                                    // 基于可打印区域预先计算方向
                                    float imgW = img.Width / img.HorizontalResolution * 100;
                                    // Recomputes the same orientation decision on the default page
                                    // settings before Print, so the first page already starts in
                                    // the chosen orientation.
                                    float imgH = img.Height / img.VerticalResolution * 100;
                                    float orientW = printDocument.DefaultPageSettings.PrintableArea.Width;
                                    float orientH = printDocument.DefaultPageSettings.PrintableArea.Height;
                                    // Same hard-margin fallback as in the PrintPage handler when
                                    // the driver reports no printable area.
                                    if (orientW <= 0 || orientH <= 0)
                                    {
                                        orientW = printDocument.DefaultPageSettings.PaperSize.Width - (float)Math.Ceiling(printDocument.DefaultPageSettings.HardMarginX * 2);
                                        orientH = printDocument.DefaultPageSettings.PaperSize.Height - (float)Math.Ceiling(printDocument.DefaultPageSettings.HardMarginY * 2);
                                    }
                                    float portraitRatio = Math.Min(orientW / imgW, orientH / imgH);
                                    // 横版缩放比
                                    float landscapeRatio = Math.Min(orientH / imgW, orientW / imgH);
                                    // Example: printable 800x1100 and image 1200x600 give portrait
                                    // min(0.667, 1.833) = 0.667 and landscape min(0.917, 1.333) =
                                    // 0.917, so landscape is chosen.
                                    printDocument.DefaultPageSettings.Landscape = landscapeRatio > portraitRatio;
                                    // The row is stored as Printing with one page before the job
                                    // is spooled.
                                    order.Status = (int)OrderTaskQueue.JobStatus.Printing;
                                    order.PaperSizeKind = paperSizeName;
                                    order.PageNum = 1;
                                    try
                                    {
                                        // Insert errors are swallowed, so a missing row does not
                                        // stop printing; the EndPrint update then matches no row.
                                        orderRepository.Save(order, "insert into \"Order\"(TaskId,FileId,FileName,FileUrl,Copies,Color,Duplex,Status,PrinterIndex,PrinterName,PaperSizeKind,CreateTime,OrderId,PageNum) values(@TaskId,@FileId,@FileName,@FileUrl,@Copies,@Color,@Duplex,@Status,@PrinterIndex,@PrinterName,@PaperSizeKind,@CreateTime,@OrderId,@PageNum)");
                                    }
                                    catch { }
                                    // Registers the task and file name with OrderTaskQueue before
                                    // spooling, so the queue monitor can match the job when it
                                    // appears.
                                    OrderTaskQueue.PreMarkPrinting(msg.TaskId, printFile.fileName);
                                    // EndPrint fires when spooling finishes. It updates PageNum
                                    // for the row keyed by TaskId, OrderId and FileId and reports
                                    // success to WebApi.
                                    printDocument.EndPrint += (sender, e) =>
                                    {
                                        try { orderRepository.Update(order, "update \"Order\" set PageNum=@PageNum where TaskId=@TaskId and OrderId=@OrderId and FileId=@FileId"); } catch { }
                                        try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { print_success = true, print_success_time = DateTime.Now }); } catch { }
                                    };
                                    printDocument.DocumentName = printFile.fileName;
                                    // send_printer is reported before Print, so the server sees
                                    // the hand-off even if spooling then fails.
                                    try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { send_printer = true, send_printer_time = DateTime.Now, send_printer_name = msg.PrinterName }); } catch { }
                                    // Print spools the whole document before returning, and the
                                    // image is disposed afterwards.
                                    printDocument.Print();
                                    img.Dispose();
                                }
                            }
                            else if (Path.GetExtension(file).ToLower().EndsWith(".docx") || Path.GetExtension(file).ToLower().EndsWith(".doc") ||
                                Path.GetExtension(file).ToLower().EndsWith(".pptx") || Path.GetExtension(file).ToLower().EndsWith(".ppt") ||
                                Path.GetExtension(file).ToLower().EndsWith(".pdf") || Path.GetExtension(file).ToLower().EndsWith(".xls") ||
                                Path.GetExtension(file).ToLower().EndsWith(".xlsx") || Path.GetExtension(file).ToLower().EndsWith(".txt"))
                            {
                                // Preview defaults to the original URL; converted files get a URL
                                // built from the original's path and the converted file name.
                                var previewUrl = printFile.FileUrl;
                                // Word-like and text files, slides and sheets are each converted
                                // to PDF through the matching ToPdfHelper method, and file then
                                // points at the PDF.
                                if (file.ToLower().EndsWith(".docx") || file.ToLower().EndsWith(".doc") || file.ToLower().EndsWith(".txt"))
                                {
                                    ToPdfHelper wordhelper = new ToPdfHelper(file, false);
                                    file = wordhelper.WordWpsToPdf("");
                                    previewUrl = WebApi.GetUrlPath(printFile.FileUrl) + "/" + Path.GetFileName(file);
                                }
                                else if (file.ToLower().EndsWith(".pptx") || file.ToLower().EndsWith(".ppt"))
                                {
                                    ToPdfHelper pptHelper = new ToPdfHelper(file, false);
                                    file = pptHelper.PptWpsToPdf("");
                                    previewUrl = WebApi.GetUrlPath(printFile.FileUrl) + "/" + Path.GetFileName(file);
                                }
                                else if (file.ToLower().EndsWith(".xlsx") || file.ToLower().EndsWith(".xls"))
                                {
                                    ToPdfHelper wordhelper = new ToPdfHelper(file, false);
                                    file = wordhelper.XlsWpsToPdf("");
                                    previewUrl = WebApi.GetUrlPath(printFile.FileUrl) + "/" + Path.GetFileName(file);
                                }
                                // The cache maps the original URL to the converted PDF, so a later
                                // print of the same URL skips both the download and the
                                // conversion.
                                AddFileToCache(printFile.FileUrl, file);
                                // The PDF is disposed at the end of this block, after printing or
                                // after a pre-print counts it.
                                using (PdfDocument pdf = PdfDocument.Load(file))
                                {
                                    int filenum = 0;
                                    if (bizEvent.eventType == EventType.PREPRINT_EVENT)
                                    {
                                        // A non-PDF original has its converted PDF uploaded on a
                                        // background thread, presumably so the preview URL can
                                        // serve it; upload errors are swallowed.
                                        if (!printFile.FileUrl.ToLower().EndsWith(".pdf"))
                                        {
                                            new Thread(() => {
                                                try { WebApi.UploadPdfFile(file); } catch { }
                                            }).Start();
                                        }
                                        // The pre-print reply records the PDF page count and the
                                        // preview URL for this file, and nothing is printed.
                                        filenum = pdf.PageCount;
                                        prefilenum.Add(new PrintFileNum { FileId = printFile.FileId, num = filenum, PreViewUrl = previewUrl });
                                        continue;
                                    }

                                    filenum = pdf.PageCount;
                                    // A missing or non-positive layout id falls back to 1, which
                                    // matches no case below and means one page per sheet.
                                    int? banshuid = printFile.banshuid; // 排版id
                                    if (banshuid == null || banshuid < 1)
                                    {
                                        banshuid = 1;
                                    }
                                    PdfPrintMultiplePages pdfPrintMultiplePages = null;
                                    // Layouts 2, 4, 6 and 9 map to 2x1, 2x2, 3x2 and 3x3 grids
                                    // with a 0.4 spacing; any other id leaves
                                    // pdfPrintMultiplePages null.
                                    switch (banshuid)
                                    {
                                        case 2:
                                            pdfPrintMultiplePages = new PdfPrintMultiplePages(2, 1, System.Windows.Forms.Orientation.Horizontal, 0.4f);
                                            break;
                                        case 4:
                                            pdfPrintMultiplePages = new PdfPrintMultiplePages(2, 2, System.Windows.Forms.Orientation.Horizontal, 0.4f);
                                            break;
                                        case 6:
                                            pdfPrintMultiplePages = new PdfPrintMultiplePages(3, 2, System.Windows.Forms.Orientation.Horizontal, 0.4f);
                                            break;
                                        case 9:
                                            pdfPrintMultiplePages = new PdfPrintMultiplePages(3, 3, System.Windows.Forms.Orientation.Horizontal, 0.4f);
                                            break;

                                    }
                                    // CutMargin mode with the chosen layout; a null layout prints
                                    // one PDF page per sheet.
                                    PdfPrintSettings settings = new PdfPrintSettings(PdfPrintMode.CutMargin, pdfPrintMultiplePages, false);
                                    //打印页面设置
                                    using (PrintDocument print = pdf.CreatePrintDocument(settings))
                                    {
                                        print.PrinterSettings.PrintFileName = file;

                                        print.PrinterSettings.PrinterName = msg.PrinterName;
                                        // Collate is set so that multiple copies come out as
                                        // complete sets.
                                        print.PrinterSettings.Collate = true;

                                        // 尝试应用完整的DevMode配置
                                        bool devModeApplied = false;
                                        // Looked up only after the PDF is loaded; when it is
                                        // missing, continue skips the file and the using blocks
                                        // still dispose the PDF and the document.
                                        var printerConfig = _printerConfigService.GetPrinterSetting(printFile.PrinterIndex);
                                        if (printerConfig == null)
                                        {
                                            logger.Error("找不到打印机配置：" + printFile.PrinterIndex);
                                            continue;
                                        }
                                        // Same DevMode handling as the image path: a loaded preset
                                        // disables the manual paper, tray and margin settings.
                                        try
                                        {
                                            var devModeFileName = printerConfig.DevModeFileName;
                                            if (devModeFileName != null && devModeFileName != string.Empty)
                                            {
                                                var devmode = HdevmodeHelper.GetDevmodeFromFile(devModeFileName);

                                                // 使用扩展方法设置完整的DevMode数据
                                                print.PrinterSettings.SetDevModeData(devmode);
                                                devModeApplied = true;
                                                logger.Info("已应用打印机预设（DevMode），将忽略系统中的纸张/纸盒/分辨率/颜色/边距设置，完全按预设打印。");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error($"设置打印机DevMode配置失败: {ex.Message}", ex);
                                        }

                                        var paperSizeName = printerConfig.PaperSize;
                                        var paperSourceName = printerConfig.PaperSource;
                                        // The paper name is stored on the order before any
                                        // page-range trimming.
                                        order.PaperSizeKind = paperSizeName;

                                        //纸张尺寸
                                        // 无 DevMode 时兜底：手动设置纸张大小
                                        if (!devModeApplied && paperSizeName != string.Empty)
                                        {
                                            // Exact paper-name match, as in the image path.
                                            foreach (PaperSize paper in print.PrinterSettings.PaperSizes)
                                            {
                                                if (paper.PaperName == paperSizeName)
                                                {
                                                    print.DefaultPageSettings.PaperSize = paper;
                                                    break;
                                                }
                                            }
                                        }
                                        //纸张来源（纸仓）
                                        PaperSource settingPaperSource = null;
                                        // The matched tray is kept in settingPaperSource for the
                                        // PrintPage handler.
                                        if (!devModeApplied && paperSourceName != string.Empty)
                                        {
                                            foreach (PaperSource item in print.PrinterSettings.PaperSources)
                                            {
                                                if (item.SourceName == paperSourceName)
                                                {
                                                    print.DefaultPageSettings.PaperSource = item;
                                                    settingPaperSource = item;
                                                    break;
                                                }
                                            }
                                        }
                                        print.DocumentName = printFile.fileName;
                                        // Integer cast to Duplex, as in the image path.
                                        print.PrinterSettings.Duplex = (Duplex)printFile.is_double;

                                        ////打印份数
                                        print.PrinterSettings.Copies = printFile.sum;
                                        //颜色
                                        if (!devModeApplied || printerConfig.ColorOverridePreset)
                                        {
                                            print.DefaultPageSettings.Color = printFile.is_color;
                                        }
                                        //页码范围
                                        if (printFile.from != 0 && printFile.to != 0)
                                        {
                                            // Trims the in-memory PDF to the range. For from 3, to
                                            // 5 on 10 pages: page 0 is deleted twice, giving from
                                            // 1, to 3; then index 3 is deleted until 3 pages
                                            // remain, leaving the original pages 3 to 5.
                                            while (printFile.from > 1)
                                            {
                                                pdf.DeletePage(0);
                                                printFile.from--;
                                                printFile.to--;
                                            }
                                            // Deleting at index to removes every page after the
                                            // range; the range runs only when both from and to are
                                            // non-zero.
                                            while (printFile.to < pdf.PageCount)
                                            {
                                                pdf.DeletePage((int)printFile.to);
                                            }
                                        }
                                        // PageNum counts pages after trimming but before the
                                        // layout is applied, so a 4-up layout still records every
                                        // source page.
                                        order.PageNum = pdf.PageCount;
                                        // StandardPrintController spools without the progress
                                        // dialog of the default controller.
                                        print.PrintController = new StandardPrintController();
                                        ((PdfiumViewer.PdfPrintDocument)print).BeforePrintPage += (sender, e) =>
                                        {
                                            // The PdfiumViewer page hook applies the same colour
                                            // rule as QueryPageSettings.
                                            if (!devModeApplied || printerConfig.ColorOverridePreset)
                                            {
                                                e.PageSettings.Color = printFile.is_color;
                                            }
                                        };
                                        // Page sizes are taken after trimming, so index 0 is the
                                        // first page that will print.
                                        var pdfPageSizes = pdf.PageSizes.ToArray();
                                        print.QueryPageSettings += (sender, e) =>
                                        {
                                            if (!devModeApplied || printerConfig.ColorOverridePreset)
                                            {
                                                e.PageSettings.Color = printFile.is_color;
                                            }
                                            // 多页排版（2/4/6/9 页一张）需横向，否则会被纵向截断
                                            if (pdfPrintMultiplePages != null)
                                            {
                                                // Every multi-page layout forces landscape on each
                                                // page.
                                                e.PageSettings.Landscape = true;
                                            }
                                        };
                                        print.PrintPage += (sender, e) =>
                                        {
                                            // 每页都应用纸源，避免页间切换走错纸盒
                                            if (settingPaperSource != null)
                                            {
                                                e.PageSettings.PaperSource = settingPaperSource;
                                            }

                                            // Colour is set here for every page whatever the
                                            // DevMode and override settings are.
                                            e.PageSettings.Color = printFile.is_color;
                                        };
                                        //首页尺寸近似当文档尺寸
                                        var size = pdfPageSizes.ElementAt(0);
                                        // Converts points to hundredths of an inch:
                                        // heightHundredthInch takes the first page's width and
                                        // widthHundredthInch its height, for example 595/72*100 ≈
                                        // 826 and 842/72*100 ≈ 1169.
                                        float heightHundredthInch = ((float)size.Width / 72) * 100;
                                        float widthHundredthInch = ((float)size.Height / 72) * 100;
                                        // When the first page fits inside the paper as compared
                                        // here, printing stays portrait.
                                        if (heightHundredthInch <= print.DefaultPageSettings.PaperSize.Width && widthHundredthInch <= print.DefaultPageSettings.PaperSize.Height) //尺寸足够
                                        {
                                            print.DefaultPageSettings.Landscape = false;
                                        }
                                        else
                                        {
                                            // Otherwise landscape is set only when the first value
                                            // exceeds the second and their ratio is greater than
                                            // the paper's width/height ratio.
                                            print.DefaultPageSettings.Landscape = ((heightHundredthInch > widthHundredthInch) && (heightHundredthInch / widthHundredthInch > print.DefaultPageSettings.PaperSize.Width / print.DefaultPageSettings.PaperSize.Height));
                                        }
                                        // Stored as Printing together with the trimmed page count
                                        // before spooling.
                                        order.Status = (int)OrderTaskQueue.JobStatus.Printing;
                                        order.PaperSizeKind = paperSizeName;
                                        try
                                        {
                                            // Same insert as the image path, with errors
                                            // swallowed.
                                            orderRepository.Save(order, "insert into \"Order\"(TaskId,FileId,FileName,FileUrl,Copies,Color,Duplex,Status,PrinterIndex,PrinterName,PaperSizeKind,CreateTime,OrderId,PageNum) values(@TaskId,@FileId,@FileName,@FileUrl,@Copies,@Color,@Duplex,@Status,@PrinterIndex,@PrinterName,@PaperSizeKind,@CreateTime,@OrderId,@PageNum)");
                                        }
                                        catch { }
                                        // Registers the task and file name with the queue monitor
                                        // before spooling, as for images.
                                        OrderTaskQueue.PreMarkPrinting(msg.TaskId, printFile.fileName);
                                        print.EndPrint += (sender, e) =>
                                        {
                                            try { orderRepository.Update(order, "update \"Order\" set PageNum=@PageNum where TaskId=@TaskId and OrderId=@OrderId and FileId=@FileId"); } catch { }
                                            try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { print_success = true, print_success_time = DateTime.Now }); } catch { }
                                        };
                                        try { WebApi.SyncPrintStatus(msg.OrderId, new SyncPrintStatusOptions { send_printer = true, send_printer_time = DateTime.Now, send_printer_name = msg.PrinterName }); } catch { }
                                        // Spools all pages of the trimmed PDF synchronously.
                                        print.Print();
                                    }
                                }
                            }
                        }

                        if (bizEvent.eventType == EventType.PRINT_EVENT)
                        {
                            // Only real prints register a completion callback and play the order
                            // sound; this runs once every file has been handled.
                            AddTaskStatusQueue(msg.TaskId, bizEvent.from, message);
                            playAudio();
                        }

                        if (bizEvent.eventType == EventType.PREPRINT_EVENT)
                        {
                            // The pre-print reply holds one page-count entry for each image or
                            // document that was counted.
                            var respJson = Newtonsoft.Json.JsonConvert.SerializeObject(new RespMessage<List<PrintFileNum>>()
                            {
                                TaskId = msg.TaskId,
                                Result = "success",
                                Data = prefilenum
                            });
                            mClient.SendMessage(new BizEvent(bizEvent.eventType, key, bizEvent.from, respJson));
                        }
                    }
                    else if (bizEvent.eventType == EventType.PRINTERINFO_EVENT)
                    {
                        // Replies to the sender with the printer list, which may be served from
                        // the 30-second cache.
                        List<PrinterInfo> infos = GetPrinterList();
                        var setting = new JsonSerializerSettings();
                        // Ignoring reference loops keeps serialization of the PrinterInfo list
                        // from failing on cyclic properties.
                        setting.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                        string result = Newtonsoft.Json.JsonConvert.SerializeObject(infos, setting);
                        logger.Info("获取打印机信息：" + result);
                        mClient.SendMessage(new BizEvent(EventType.PRINTERINFO_EVENT, key, bizEvent.from, result));
                    }
                    else if (bizEvent.eventType == EventType.OTHER_EVENT)
                    {
                        // "Inactive" is a notice that the channel dropped.
                        if (message == "Inactive")
                        {
                            // The drop is ignored while a connect is in flight, and the
                            // AuthenticationFailed and KickedOff states are kept. Otherwise the
                            // state becomes Offline, stays ServerError if it was ServerError, or
                            // becomes Disconnected.
                            if (Interlocked.CompareExchange(ref _connecting, 0, 0) == 0 && _connectionState != ConnectionState.AuthenticationFailed && _connectionState != ConnectionState.KickedOff)
                            {
                                SetConnectionState(!IsInternetConnected()
                                    ? ConnectionState.Offline
                                    : (_connectionState == ConnectionState.ServerError ? ConnectionState.ServerError : ConnectionState.Disconnected));
                            }
                        }
                        else if (message == "MobileReceiverOn")
                        {
                            // The server has given this machine the scan-order role, so the panels
                            // switch to scan mode.
                            App.GetMainWindow().MobileReceiverActive = true;
                            logger.Info("收到服务端通知：本机开始负责手机扫码接单");
                            this.Dispatcher.Invoke(() =>
                            {
                                UpdatePrintModeUI();
                                // 接管接单后按需打开浮窗
                                if (INI.AutoOpenFloatWindowEnable)
                                {
                                    // The floating window opens only when the auto-open setting is
                                    // on.
                                    floatWindow = FloatWindow.GetInstance();
                                    floatWindow.Show();
                                }
                                try
                                {
                                    NotificationWindow.ShowNotificationWithDelay(
                                        "本机已接管扫码接单",
                                        "手机扫码订单将由本机接收，请确保二维码展示正常。",
                                        "✅", 5);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("显示接管成功提示失败", ex);
                                }
                            });
                        }
                        else if (message == "mobile_receiver_denied")
                        {
                            // Rejection of a request_mobile_receiver message; the message box
                            // explains how the other machine can free the role.
                            logger.Warn("服务端拒绝接管扫码接单：当前由仅扫码打印设备占用");
                            this.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show("同账号另一台电脑正在以「仅扫码自助打印」模式接收订单，本机无法接管。\n\n请先退出那台电脑，或让其勾选「电脑直接打印」后，再点击「申请本机接单」。",
                                    "无法接管接单", MessageBoxButton.OK, MessageBoxImage.Information);
                            });
                        }
                        else if (message == "MobileReceiverOff")
                        {
                            // Another machine took the scan-order role, so the floating window and
                            // the display window are closed here.
                            App.GetMainWindow().MobileReceiverActive = false;
                            logger.Info("收到服务端通知：扫码接单已由其它设备接管");
                            this.Dispatcher.Invoke(() =>
                            {
                                UpdatePrintModeUI();
                                if (floatWindow != null && floatWindow.IsLoaded)
                                    floatWindow.Close();
                                DisplayWindow.CloseWindow();
                                var pcPrint = INI.PCSelfPrintingEnable;
                                try
                                {
                                    NotificationWindow.ShowNotificationWithDelay(
                                        "扫码订单已转到其他电脑",
                                        pcPrint
                                            ? "该账号已有其他电脑接管扫码订单，本机暂不接收扫码订单；电脑直接打印不受影响。"
                                            : "该账号已有其他电脑接管扫码订单，本机暂不接收扫码订单。如需继续经营，请开启电脑直接打印或退出那台电脑。",
                                        "ℹ️", 6);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("显示扫码接单提示失败", ex);
                                }
                            });
                        }
                    }
                    else if (bizEvent.eventType == EventType.REG_EVENT)
                    {
                        // A rejected code stops automatic reconnects, and the status button then
                        // offers re-login.
                        if (message == "unauth")
                        {
                            _autoReconnect = false;
                            SetConnectionState(ConnectionState.AuthenticationFailed);
                        }
                        else if (message == "force_close")
                        {
                            // Being forced off stops reconnects and closes the channel; the status
                            // button then asks for confirmation before reconnecting.
                            _autoReconnect = false;
                            SetConnectionState(ConnectionState.KickedOff);
                            mClient.Close();
                        }
                        else if (message == "server_error")
                        {
                            // A server-side error leaves _autoReconnect on, so the retry thread
                            // keeps trying and the Inactive handler keeps the ServerError text.
                            logger.Error("服务端处理注册失败（数据库不可用），稍后自动重试");
                            SetConnectionState(ConnectionState.ServerError);
                        }
                        else if (!TryHandleDeviceLimit(message))
                        {
                            // Any other reply that is not a device-limit envelope is read as
                            // account info; malformed JSON lands in the outer catch and the state
                            // stays Registering until the 20-second timeout.
                            var shopAccount = JsonConvert.DeserializeObject<ShopAccountInfo>(message);
                            // Stores the platform identity returned by the server, which the later
                            // WebApi calls such as GetShopInfo use.
                            WebApi.SetPlatformInfo(AppSettingHelper.GetSettingString("APPID"), shopAccount.clientID, shopAccount.i, shopAccount.apiURL);
                            SetConnectionState(ConnectionState.Connected);
                            this.Dispatcher.Invoke(() =>
                            {
                                // 根据服务端通知决定本机是否接收扫码订单
                                var mainWindow = App.GetMainWindow();
                                // A missing mobileReceiver counts as true; only an explicit false
                                // stops this machine receiving scan orders.
                                mainWindow.MobileReceiverActive = shopAccount.mobileReceiver != false;
                                UpdatePrintModeUI();
                            });
                            logger.Info("客户端注册成功");
                            //获取店铺信息
                            var registerSuccessJob = new Task(() =>
                            {
                                ShopInfo shopInfo = WebApi.GetShopInfo();
                                App.GetMainWindow().ShopInfo = shopInfo;
                                // The QR image cache is reset whenever shop info is fetched again,
                                // so the QR code shown matches the new shop.
                                QrCodeImageLoader.ResetCache();
                                // Without shop info, only the mode bindings are refreshed;
                                // new-printer detection, paper sync and auto-open are skipped.
                                if (shopInfo == null)
                                {
                                    logger.Error(string.Format("客户端注册成功后获取店铺信息失败，clientID: {0}, apiURL: {1}", WebApi.ClientID, WebApi.url));
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        viewModel.AutoOpenFloatWindowEnable = INI.AutoOpenFloatWindowEnable;
                                        viewModel.PCSelfPrintingEnable = INI.PCSelfPrintingEnable;
                                        viewModel.MobileScanEnable = INI.MobileScanEnable;
                                        viewModel.NotifyChange();
                                        UpdatePrintModeUI();
                                    }));
                                    return;
                                }

                                // 检查是否有新添加的打印机需要配置
                                if (HasNewPrintersToSetup())
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        ShowPrinterSelectionDialog();
                                    }));
                                }

                                //纸张尺寸与后台对齐
                                Helper.SyncPaperToServer(shopInfo.id);
                                // The auto-open choices are made on the UI thread after the paper
                                // sync returns.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    // 根据打印模式决定是否自动弹出
                                    bool canReceiveMobileOrders = App.GetMainWindow().MobileReceiverActive;
                                    bool showScanContent = INI.MobileScanEnable
                                        && canReceiveMobileOrders;
                                    // The floating window and the display view open automatically
                                    // only when scan mode is on and this machine holds the
                                    // receiver role.
                                    if (INI.AutoOpenFloatWindowEnable && showScanContent)
                                    {
                                        floatWindow = FloatWindow.GetInstance();
                                        // Closing the floating window while logged in turns the
                                        // auto-open checkbox off in the view model.
                                        floatWindow.Closed += (a, b) =>
                                        {
                                            if (!string.IsNullOrEmpty(INI.APPID))
                                            {
                                                viewModel.AutoOpenFloatWindowEnable = false;
                                                viewModel.NotifyChange();
                                            }
                                        };
                                        floatWindow.Show();
                                    }
                                    if (INI.AutoOpenDisplayViewEnable && showScanContent)
                                    {
                                        DisplayWindow.ShowWindow();
                                    }
                                    viewModel.AutoOpenFloatWindowEnable = INI.AutoOpenFloatWindowEnable;
                                    viewModel.PCSelfPrintingEnable = INI.PCSelfPrintingEnable;
                                    viewModel.MobileScanEnable = INI.MobileScanEnable;
                                    viewModel.NotifyChange();
                                    UpdatePrintModeUI();
                                    // 若其他设备已接管接单，给出提示
                                    if (INI.MobileScanEnable && !canReceiveMobileOrders)
                                    {
                                        try
                                        {
                                            NotificationWindow.ShowNotificationWithDelay(
                                                "扫码订单已转到其他电脑",
                                                INI.PCSelfPrintingEnable
                                                    ? "该账号已有其他电脑接管扫码订单，本机暂不接收扫码订单；电脑直接打印不受影响。"
                                                    : "该账号已有其他电脑接管扫码订单，本机暂不接收扫码订单。如需继续经营，请开启电脑直接打印或退出那台电脑。",
                                                "ℹ️", 8);
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error("显示扫码接单提示失败", ex);
                                        }
                                    }
                                }));
                            });
                            registerSuccessJob.Start();
                        }
                    }
                    // Explicit return keeps the catch from running on the normal path; the finally
                    // block still releases the task key.
                    return;
                }
                catch (Exception serr)
                {
                    // Any error in parsing, downloading, converting or printing ends the message
                    // here; no reply is sent except the acknowledgements already made.
                    logger.Error("打印消息处理异常", serr);
                    logger.Error("打印消息处理异常：", serr);
                }
                finally
                {
                    // Releasing the key lets a later resend of the same task and event type be
                    // processed again.
                    if (taskKey != null)
                    {
                        taskQueue.Remove(taskKey);
                    }
                }
            }).Invoke();
        }

        /// <summary>
        /// 处理服务端返回的「设备数超限」消息（{"code":"device_limit",...}）。
        /// 收到后停止重连，弹窗提示用户退出其它设备并退出程序。
        /// 返回 true 表示已处理该消息。
        /// </summary>
        private bool TryHandleDeviceLimit(string message)
        {
            // Only a reply whose first non-blank character is '{' is parsed, so plain-text replies
            // fall through to the normal registration path.
            if (string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith("{", StringComparison.Ordinal))
                return false;
            JObject envelope;
            try { envelope = JObject.Parse(message); }
            catch (JsonReaderException ex)
            {
                logger.Warn("注册响应不是有效的设备数限制消息", ex);
                return false;
            }
            // Any JSON without code "device_limit" returns false, and the caller then treats it as
            // account info.
            if (!string.Equals((string)envelope["code"], "device_limit", StringComparison.Ordinal))
                return false;

            // Missing fields count as 0; for example limit 3 and online 3 produce a message naming
            // 3 computers with 3 online.
            int limit = (int?)envelope["limit"] ?? 0;
            int online = (int?)envelope["online"] ?? 0;
            var userMessage = $"账号已达到 {limit} 台电脑并发登录上限（当前 {online} 台在线），请退出其它电脑后重试。";
            // Reconnect is disabled before the dialog, so the retry thread stops while the user
            // reads it.
            _autoReconnect = false;
            logger.Warn(userMessage);

            // Runs synchronously on the dispatcher: it stops the print-queue monitor, shows a
            // modal dialog, stops the guard and exits the process. The return below is reached
            // only if Invoke returns.
            this.Dispatcher.Invoke(() =>
            {
                try { PrintQueueService.StopQueueMonitor(); }
                catch (Exception ex) { logger.Error("设备数超限时停止电脑拦截打印失败", ex); }
                new PopWindow(MainWindow.AppName, PopInputType.TextBlock, "确定", "退出")
                {
                    PopViewModel = { Value = userMessage }
                }.ShowDialog();
                App.stopGuard();
                Environment.Exit(0);
            });
            return true;
        }

        /// <summary>
        /// 自动重新连接Netty服务器
        /// </summary>
        /// <returns></returns>
        private Thread AutoConnectTask()
        {
            // The lock makes the check-and-create atomic, so concurrent callers still get one
            // thread.
            lock (autoConnectLock)
            {
                if (autoConnect == null)
                {
                    autoConnect = new Thread(() =>
                    {
                        while (true)
                        {
                            // Sleeps five seconds before each check, so the first check comes five
                            // seconds after start.
                            Thread.Sleep(5000);
                            // Re-reads the current page each tick, so the thread keeps working
                            // after a new IndexPage replaces this one.
                            var indexPage = App.GetMainWindow().IndexPage;
                            // With no page or a logged-out page the tick is skipped, but the loop
                            // keeps running.
                            if (indexPage == null || indexPage._loggedOut)
                            {
                                continue;
                            }
                            if (indexPage._autoReconnect)
                            {
                                try
                                {
                                    if (indexPage.mClient.isActive())
                                    {
                                        // Registration counts as stuck when the channel is active
                                        // but no REG_EVENT reply arrived within 20 seconds of the
                                        // send; closing it lets the next tick reconnect.
                                        if (indexPage._connectionState == ConnectionState.Registering
                                            && DateTime.UtcNow - indexPage._registrationStartedUtc > TimeSpan.FromSeconds(20))
                                        {
                                            logger.Warn("客户端注册超时，断开后重试");
                                            indexPage.SetConnectionState(ConnectionState.Disconnected);
                                            indexPage.mClient.Close();
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(AppSettingHelper.GetSettingString("APPID")) && !string.IsNullOrEmpty(AppSettingHelper.GetSettingString("Code")))
                                    {
                                        indexPage.ConnectServer();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("自动重连失败", ex);
                                }
                            }
                        }
                    });
                    // Background, so it does not keep the process alive at exit.
                    autoConnect.IsBackground = true;
                    autoConnect.Start();
                }
            }
            return autoConnect;
        }

        /// <summary>
        /// 将彩色图像转化为灰度图像
        /// </summary>
        /// <param name="image">需要转换灰度的图像</param>
        /// <returns>转换后灰度图像的信息</returns>
        private Bitmap ToGrayColor(System.Drawing.Image image)
        {
            // Averages R, G and B into a grey level; for example (200, 100, 0) gives 100, written
            // as an opaque grey pixel.
            System.Drawing.Color color = new System.Drawing.Color();
            Bitmap img = new Bitmap(image);
            Bitmap newpic = new Bitmap(image.Width, image.Height);
            for (int i = 0; i < img.Width; i++)
            {
                for (int j = 0; j < img.Height; j++)
                {

                    color = img.GetPixel(i, j);
                    //取三色平均值作为灰度值
                    int gray = (color.R + color.G + color.B) / 3;
                    if (gray < 0)
                    {
                        gray = 0;
                    }
                    if (gray > 255)
                    {
                        gray = 255;
                    }
                    System.Drawing.Color newColor = System.Drawing.Color.FromArgb(gray, gray, gray);
                    newpic.SetPixel(i, j, newColor);
                }
            }
            return newpic;
        }
        /// <summary>
        /// 修改打印的图像大小
        /// </summary>
        /// <param name="image"></param>
        /// <param name="dpix"></param>
        /// <param name="dpiy"></param>
        /// <returns></returns>
        private Bitmap changeResolution(System.Drawing.Image image, float dpix, float dpiy)
        {
            // Keeps the pixel size and only tags the copy with the target dpi, drawing the source
            // at its full pixel size onto a white background.
            int width = image.Width;
            int height = image.Height;

            Bitmap bmps = new Bitmap(width, height);
            // Tagging the copy with the device dpi lets DrawImage into a destination rectangle
            // scale from the pixel data rather than the file's own dpi metadata.
            bmps.SetResolution(dpix, dpiy);
            using (Graphics g = Graphics.FromImage(bmps))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(image, 0, 0, width, height);
            }
            return bmps;
        }

        /// <summary>
        /// Returns the printable area in hundredths of an inch as an integer rectangle, rounded
        /// down. Null settings give an empty rectangle.
        /// </summary>
        private Rectangle GetPrintableAreaRectangle(PageSettings settings)
        {
            if (settings == null)
            {
                return new Rectangle(0, 0, 0, 0);
            }

            float printableX = settings.PrintableArea.X;
            float printableY = settings.PrintableArea.Y;
            float printableWidth = settings.PrintableArea.Width;
            float printableHeight = settings.PrintableArea.Height;

            // When the driver reports no printable area, it is taken as the paper minus twice the
            // hard margins, clamped at zero.
            if (printableWidth <= 0 || printableHeight <= 0)
            {
                printableX = settings.HardMarginX;
                printableY = settings.HardMarginY;
                printableWidth = settings.PaperSize.Width - (float)Math.Ceiling(settings.HardMarginX * 2);
                printableHeight = settings.PaperSize.Height - (float)Math.Ceiling(settings.HardMarginY * 2);
                if (printableWidth < 0)
                {
                    printableWidth = 0;
                }
                if (printableHeight < 0)
                {
                    printableHeight = 0;
                }
            }

            // In landscape, a rectangle still reported as portrait (width less than height) has
            // its size and offsets swapped to match the rotated page.
            if (settings.Landscape && printableWidth < printableHeight)
            {
                float swapSize = printableWidth;
                float swapOffset = printableX;
                printableWidth = printableHeight;
                printableHeight = swapSize;
                printableX = printableY;
                printableY = swapOffset;
            }

            // Flooring keeps the rectangle inside the printable area; for example 812.7 becomes
            // 812.
            return new Rectangle(
                (int)Math.Floor(printableX),
                (int)Math.Floor(printableY),
                (int)Math.Floor(printableWidth),
                (int)Math.Floor(printableHeight));
        }

        /// <summary>
        /// 计算打印的图像大小和位置
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="imageWidthHundredthInch"></param>
        /// <param name="imageHeightHundredthInch"></param>
        /// <param name="isFull"></param>
        /// <returns></returns>
        private Rectangle GetRectangle(PageSettings settings, float imageWidthHundredthInch, float imageHeightHundredthInch, bool isFull = false)
        {
            // Centres the image inside the printable rectangle. isFull forces scaling to fit;
            // otherwise an image that already fits keeps its natural size.
            var printableRectangle = GetPrintableAreaRectangle(settings);
            float printableWidth = printableRectangle.Width;
            float printableHeight = printableRectangle.Height;
            float destWidth;
            float destHeight;
            //繪製圖片所在的長方形大小
            if (!isFull && imageWidthHundredthInch <= printableWidth && imageHeightHundredthInch <= printableHeight)

            {
                // Natural size is used only when not forced to fill and both dimensions fit.
                destWidth = imageWidthHundredthInch;
                destHeight = imageHeightHundredthInch;

            }
            else
            {
                //计算横版和竖版的ratio，取较小的那个作为最终缩放比例
                float ratio = Math.Min(
                        printableWidth / imageWidthHundredthInch,
                        printableHeight / imageHeightHundredthInch);
                // A zero-sized image makes the ratio infinite or NaN; the ratio is then set to 0,
                // which yields an empty rectangle.
                if (float.IsInfinity(ratio) || float.IsNaN(ratio))
                {
                    ratio = 0;
                }
                // Example: printable 800x1100 and image 400x300 give ratio min(2, 3.67) = 2, so
                // the image is drawn at 800x600.
                destWidth = imageWidthHundredthInch * ratio;
                destHeight = imageHeightHundredthInch * ratio;
            }
            int destWidthInt = (int)Math.Floor(destWidth);
            int destHeightInt = (int)Math.Floor(destHeight);

            // 在可打印区域内居中
            int finalLeft = printableRectangle.Left + (int)Math.Floor((printableWidth - destWidthInt) / 2f);
            // Continuing the example: left = 0 + (800-800)/2 = 0 and top = 0 + (1100-600)/2 = 250.
            int finalTop = printableRectangle.Top + (int)Math.Floor((printableHeight - destHeightInt) / 2f);
            return new Rectangle(finalLeft, finalTop, destWidthInt, destHeightInt);
        }


        /// <summary>
        /// 按「填充全页并裁剪」算 源矩形（在源图像像素空间）与 目标矩形（在目标区域坐标空间）。
        /// </summary>
        /// <param name="targetBounds">目标绘制区域（像素）</param>
        /// <param name="srcPixelWidth">源像素宽度</param>
        /// <param name="srcPixelHeight">源像素高度</param>
        /// <returns>源矩形（源像素空间） + 目标矩形（目标区域坐标空间）</returns>
        private (Rectangle sourceRect, Rectangle targetRect) GetCoverRects(Rectangle targetBounds, int srcPixelWidth, int srcPixelHeight)
        {
            // Computes a fill-and-crop: the source is trimmed to the target's aspect ratio and
            // stretched over the whole target. Zero or negative sizes return an empty source and
            // the target unchanged.
            if (targetBounds.Width <= 0 || targetBounds.Height <= 0 || srcPixelWidth <= 0 || srcPixelHeight <= 0)
            {
                return (new Rectangle(0, 0, 0, 0), targetBounds);
            }

            // Aspects are width over height as doubles, to avoid integer division.
            double targetAspect = (double)targetBounds.Width / targetBounds.Height;
            double sourceAspect = (double)srcPixelWidth / srcPixelHeight;

            Rectangle sourceRect;
            if (sourceAspect > targetAspect)
            {
                // 源更宽，按目标高度总填满，左右裁
                int keepWidth = (int)Math.Round(srcPixelHeight * targetAspect);
                // A wider source keeps a centred strip of full height; for example, a 2000x1000
                // source into a 1:1 target keeps 1000 wide, starting at x = 500.
                int left = (srcPixelWidth - keepWidth) / 2;
                sourceRect = new Rectangle(left, 0, keepWidth, srcPixelHeight);
            }
            else if (sourceAspect < targetAspect)
            {
                // 源更高，按目标宽度总填满，上下裁
                int keepHeight = (int)Math.Round(srcPixelWidth / targetAspect);
                // A taller source keeps a centred band of full width; for example, 1000x1000 into
                // a 400x200 target keeps 500 high, starting at y = 250.
                int top = (srcPixelHeight - keepHeight) / 2;
                sourceRect = new Rectangle(0, top, srcPixelWidth, keepHeight);
            }
            else
            {
                // Equal aspects use the whole source.
                sourceRect = new Rectangle(0, 0, srcPixelWidth, srcPixelHeight);
            }

            // 目标始终覆盖整个可打印区域
            var destRect = new Rectangle(targetBounds.X, targetBounds.Y, targetBounds.Width, targetBounds.Height);
            // The target rectangle is always the full target bounds.
            return (sourceRect, destRect);
        }

        /// <summary>
        /// 下载订单文件，已缓存的文件直接使用本地路径，失败时按指数退避重试。
        /// </summary>
        /// <param name="fileUrl">文件URL</param>
        /// <returns>本地文件路径；失败返回 null</returns>
        private string downloadFile(string fileUrl)
        {
            // A cache hit returns the local path even if the file has since been deleted from
            // disk.
            if (fileCache.TryGetValue(fileUrl, out FileInfo cached))
            {
                return cached.localPath;
            }
            // Downloads go to a per-day folder named by ToLongDateString under the user's
            // documents folder; ClearFilesJob parses these names back with the "D" format.
            string dir = "/LorroNo/files/temp/" + DateTime.Now.ToLongDateString() + "/";
            dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + dir;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Up to four attempts in total (attempt 0 to 3), with waits of 1000, 2000 and 4000 ms
            // between failed attempts.
            int maxRetries = 3;
            int delayMs = 1000;
            string localPath = null;
            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                try
                {
                    long startTicks = DateTime.Now.Ticks;
                    // The downloader returns the saved path; an exception counts as a failed
                    // attempt.
                    localPath = HttpUtil.HttpDownloader(fileUrl, dir);
                    double seconds = (DateTime.Now.Ticks - startTicks) / 1e7;
                    logger.Info(string.Format("下载耗时{0:F2}秒, 重试次数: {1}", seconds, attempt));
                    // A non-empty path ends the loop. An empty path with no exception moves on to
                    // the next attempt without waiting and is returned as it is after the last
                    // one.
                    if (!string.IsNullOrEmpty(localPath))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("文件下载失败 (重试 {0}/{1}): {2}", attempt, maxRetries, RedactSignedUrls(fileUrl)), ex);
                    // After the fourth exception the method gives up and returns null, which the
                    // caller reports as DownloadFail.
                    if (attempt == maxRetries)
                    {
                        logger.Error(string.Format("文件下载最终失败，已重试 {0} 次: {1}", maxRetries, RedactSignedUrls(fileUrl)));
                        return null;
                    }
                    // Doubling the delay gives 1000, then 2000, then 4000 ms.
                    Thread.Sleep(delayMs);
                    delayMs *= 2;
                }
            }
            return localPath;
        }

        /// <summary>
        /// The button does three jobs: it logs out after an auth failure, it asks for confirmation
        /// when the client was kicked off, and otherwise it re-enables and starts a connection.
        /// </summary>
        private void ConnectStatusButton_Click(object sender, RoutedEventArgs e)
        {
            if (_connectionState == ConnectionState.AuthenticationFailed)
            {
                LogoutButton_Click(sender, e);
                return;
            }
            // A reconnect after a kick can push another scan-only device offline, so the user must
            // answer Yes before it goes ahead.
            if (_connectionState == ConnectionState.KickedOff &&
                MessageBox.Show("重新连接可能使另一台仅扫码设备下线，是否继续？", "确认重连", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Turning reconnect back on also lets the retry thread handle later drops.
            _autoReconnect = true;
            ConnectServer();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要退出登录吗？退出后需要重新登录才能使用。", "确认退出", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Both flags are set first, so that callbacks and the retry thread stop acting
                // before the credentials are cleared.
                _loggedOut = true;
                _autoReconnect = false;
                // Stored credentials are blanked, so a later visibility change or retry does not
                // connect again.
                AppSettingHelper.UpdateSettingString("APPID", "");
                AppSettingHelper.UpdateSettingString("Code", "");
                App.GetMainWindow().ShopInfo = null;
                App.GetMainWindow().YunPrintAccountInfo = null;
                viewModel.NotifyChange();
                if (floatWindow != null)
                    floatWindow.Close();
                // Waits for the channel to close before navigating to the login page.
                mClient.Close().Wait();
                App.GetMainWindow().SetContentSource("/Pages/Login.xaml");
            }
        }

        /// <summary>
        /// Stores the account info on the main window and refreshes the bindings that show it.
        /// </summary>
        public void SetYunPrintAccountInfo(YunPrintAccountInfo yunPrintAccountInfo)
        {
            App.GetMainWindow().YunPrintAccountInfo = yunPrintAccountInfo;
            viewModel.NotifyChange();
        }


        /// <summary>
        /// Wraps the Win32 call; flags are passed in and ignored.
        /// </summary>
        private bool IsInternetConnected()
        {
            int connectionFlags = 0;
            return InternetGetConnectedState(ref connectionFlags, 0);
        }

        /// <summary>
        /// 播放新订单提示音
        /// </summary>
        private void playAudio()
        {
            // The sound plays only when the setting is the exact string "True"; the file is
            // files\order.wav under the startup folder.
            if (AppSettingHelper.GetSettingString("OrderNoticeEnable") == "True")
            {
                System.Media.SoundPlayer player = new System.Media.SoundPlayer()
                {
                    SoundLocation = Path.Combine(System.Windows.Forms.Application.StartupPath, "files", "order.wav")
                };
                player.Load();
                player.Play();
            }
        }
        /// <summary>
        /// 定期删除早于当天的临时文件目录
        /// </summary>
        public void ClearFilesJob()
        {
            // A foreground loop that wakes every 43,200,000 ms (12 hours) and, when enabled,
            // deletes day folders older than today.
            var clearJob = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(43200000);
                    try
                    {
                        if (AppSettingHelper.GetSettingString("ClearFilesEnable") == "True")
                        {
                            DateTime today = DateTime.Today;
                            foreach (string dir in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/LorroNo/files/temp/"))
                            {
                                // The folder name is the text after the last '/', which is how the
                                // path is joined here; a name that does not parse as a long date
                                // is left alone.
                                string dirName = dir.Split('/').LastOrDefault();
                                // Parses with the "D" pattern of the current culture, which
                                // matches the ToLongDateString names that downloadFile creates.
                                if (DateTime.TryParseExact(dirName, "D", null, System.Globalization.DateTimeStyles.None, out DateTime dirDate) && dirDate < today)
                                {
                                    Directory.Delete(dir, true);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
            });
            // Not marked background, so the exit handler below aborts it.
            clearJob.Start();
            Application.Current.Exit += (a, b) =>
            {
                if (clearJob != null && clearJob.IsAlive)
                {
                    try
                    {
                        clearJob.Abort();
                    }
                    catch (ThreadAbortException ex)
                    {
                        logger.Error(ex);
                    }
                    finally
                    {
                        clearJob.Abort();
                    }
                }
            };
        }
        /// <summary>
        /// 添加任务状态
        /// </summary>
        /// <param name="taskId">微信小程序传过来的taskId</param>
        /// <param name="to">回应到那个talk（channel）</param>
        /// <param name="message">原始打印消息</param>
        public void AddTaskStatusQueue(string taskId, string to, string message)
        {
            // The callback receives the task's aggregated status and its orders from
            // OrderTaskQueue. Completed, Printing with an error, and Failed each reply to the
            // sender once and remove the task; Printing without errors keeps waiting.
            OrderTaskQueue.AddTask(taskId, new Action<OrderTaskQueue.JobStatus, List<OrderModel>>((jobStatus, orders) =>
            {
                // On completion: status sync, a success reply echoing the original message,
                // removal from the queue, then paper-count bookkeeping for each order.
                if (jobStatus == OrderTaskQueue.JobStatus.Completed)
                {
                    try
                    {
                        // Only the first order's id is synced, because all files of one message
                        // share the OrderId.
                        var firstOrder = orders != null ? orders.FirstOrDefault() : null;
                        if (firstOrder != null && !string.IsNullOrEmpty(firstOrder.OrderId))
                        {
                            WebApi.SyncPrintStatus(firstOrder.OrderId, new SyncPrintStatusOptions { print_success = true, print_success_time = DateTime.Now });
                        }
                    }
                    catch { }

                    var respJson = JsonConvert.SerializeObject(new RespMessage<string>()
                    {
                        TaskId = taskId,
                        Result = "success",
                        Data = message
                    });
                    mClient.SendMessage(new BizEvent(EventType.PRINT_EVENT, key, to, respJson));
                    // Removed before the paper bookkeeping, so an exception there does not leave
                    // the task to be reported again.
                    OrderTaskQueue.RemoveTask(taskId);

                    var paperRepo = new PaperInfoRepository();
                    logger.Info("订单打印成功：" + message);
                    foreach (var order in orders)
                    {
                        if (order != null)
                        {
                            var paperInfo = paperRepo.GetPaperInfo(order.PrinterIndex);
                            int fileConsume = 0;
                            // Duplex 1 (Simplex when cast) uses one sheet per page per copy; any
                            // other value uses half the pages rounded up. Copies 2 and 5 pages
                            // give 10 sheets single-sided or 2*3 = 6 otherwise.
                            if (order.Duplex == 1)
                            {
                                fileConsume = order.Copies * order.PageNum;
                            }
                            else
                            {
                                fileConsume = order.Copies * (int)Math.Ceiling((decimal)order.PageNum / 2);
                            }
                            // Writes the new remaining count for that printer configuration; it is
                            // not clamped, so it can go negative.
                            paperRepo.UpdatePrintIndexPaperCount(order.PrinterIndex, paperInfo.Count - fileConsume);
                            // Below 50 sheets a reminder goes to the configured notify address;
                            // this repeats for every later order while the count stays low.
                            if ((paperInfo.Count - fileConsume) < 50)
                            {
                                // The configuration number is the second '_'-separated part of
                                // PrinterIndex, for example "Printer_2" gives "2".
                                WebApi.SendNotify(AppSettingHelper.GetSettingString("NotifyEmailAddress"), "纸张余量不足提醒", "打印机名：" + order.PrinterName + "，打印配置" + order.PrinterIndex.Split('_')[1] + "，剩余纸张数量：" + (paperInfo.Count - fileConsume).ToString() + "，请及时补充纸张！");
                            }
                        }
                    }
                }
                else if (jobStatus == OrderTaskQueue.JobStatus.Printing)
                {
                    // While printing, each order's printer is checked; only the first faulty order
                    // is used for the reply and the mail, but every faulty order gets its own
                    // status sync.
                    bool hasPrinterError = false;
                    OrderModel errorOrder = null;
                    foreach (var order in orders)
                    {
                        // A printer whose status cannot be read is not treated as an error.
                        if (PrinterMonitor.TryGetStatus(order.PrinterName, out int status) && !PrinterMonitor.IsUsableStatus(status))
                        {
                            try { WebApi.SyncPrintStatus(order.OrderId, new SyncPrintStatusOptions { print_success = false, error_code = "E-PRINTER-STATUS-" + status.ToString(), error_message = "打印机状态异常：" + PrinterMonitor.GetPrinterStatus(order.PrinterName) }); } catch { }
                            if (!hasPrinterError)
                            {
                                hasPrinterError = true;
                                errorOrder = order;
                            }
                        }
                    }

                    if (hasPrinterError)
                    {
                        var errorPrinterStatus = PrinterMonitor.GetPrinterStatus(errorOrder.PrinterName);
                        var errRespJson = JsonConvert.SerializeObject(new RespMessage<string>()
                        {
                            TaskId = taskId,
                            Result = "fail",
                            Data = "打印机状态：" + errorPrinterStatus
                        });
                        mClient.SendMessage(new BizEvent(EventType.PRINT_EVENT, key, to, errRespJson));
                        // A printer fault ends tracking for the task, so later completion of the
                        // same job is not reported.
                        OrderTaskQueue.RemoveTask(taskId);

                        WebApi.SendNotify(AppSettingHelper.GetSettingString("NotifyEmailAddress"), "打印机状态异常提醒", "有一笔已付款打印订单，订单号：" + errorOrder.OrderId + "，打印机当前状态异常：" + errorPrinterStatus + "，请及时检查打印机状态！");
                    }
                }
                else if (jobStatus == OrderTaskQueue.JobStatus.Failed)
                {
                    // A job error marks every order failed with E-JOB-ERROR, then replies fail and
                    // removes the task.
                    foreach (var order in orders)
                    {
                        if (order != null)
                        {
                            try { WebApi.SyncPrintStatus(order.OrderId, new SyncPrintStatusOptions { print_success = false, error_code = "E-JOB-ERROR", error_message = "打印作业错误：" + order.FileName }); } catch { }
                        }
                    }
                    // Read before the reply, so the notification below can name the first order;
                    // with no orders the mail is skipped.
                    var firstOrder = orders.FirstOrDefault();
                    var errRespJson = JsonConvert.SerializeObject(new RespMessage<string>()
                    {
                        TaskId = taskId,
                        Result = "fail",
                        Data = "打印作业错误"
                    });
                    mClient.SendMessage(new BizEvent(EventType.PRINT_EVENT, key, to, errRespJson));
                    OrderTaskQueue.RemoveTask(taskId);
                    logger.Error("订单打印失败(作业错误): " + message);

                    var emailAddr = AppSettingHelper.GetSettingString("NotifyEmailAddress");
                    if (firstOrder != null)
                    {
                        WebApi.SendNotify(emailAddr, "打印作业错误提醒", "已付款订单出现作业错误，订单号：" + firstOrder.OrderId + "，文件：" + firstOrder.FileName + "，请检查打印队列与驱动。");
                    }
                }
            }));
        }

        /// <summary>
        /// 开启订单任务状态检查轮询
        /// </summary>
        public void StartOrderTaskMonitor()
        {
            // RunOrderTaskCheck returns the polling thread, and the exit handler below aborts it
            // if it is still alive.
            var monitorTask = OrderTaskQueue.RunOrderTaskCheck();
            Application.Current.Exit += (a, b) =>
            {
                try
                {
                    if (monitorTask != null)
                    {
                        if (monitorTask.IsAlive)
                        {
                            monitorTask.Abort();
                        }
                    }
                }
                catch (ThreadAbortException ex)
                {
                    logger.Error(ex);
                }
                finally
                {
                    if (monitorTask != null)
                    {
                        if (monitorTask.IsAlive)
                        {
                            monitorTask.Abort();
                        }
                    }

                }

            };
        }

        /// <summary>根据文件头校验是否为支持的位图格式。</summary>
        private bool IsSupportedImageHeader(ReadOnlySpan<byte> header)
        {
            // Each test compares the leading bytes with one fixed signature. The tests need
            // between 2 and 8 bytes, and a span shorter than a test's length skips that test.
            if (header.Length >= 2 && header[0] == 0xFF && header[1] == 0xD8)
                return true;

            if (header.Length >= 8 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 && header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A)
                return true;

            if (header.Length >= 6 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38 && (header[4] == 0x37 || header[4] == 0x39) && header[5] == 0x61)
                return true;

            if (header.Length >= 2 && header[0] == 0x42 && header[1] == 0x4D)
                return true;

            if (header.Length >= 4 && ((header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00) || (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A)))
                return true;

            if (header.Length >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01)
                return true;

            return false;
        }

        /// <summary>
        /// 校验图片是否可加载：扩展名 + 头部签名 + GDI+ 尺寸读取。
        /// </summary>
        public bool CheckImgFile(string file)
        {
            // Three gates in order: path and existence, then extension and leading bytes, then a
            // full GDI+ load with a positive size. Any exception counts as invalid.
            try
            {
                if (string.IsNullOrWhiteSpace(file))
                {
                    logger.Warn("CheckImgFile: 文件路径为空");
                    return false;
                }
                if (!File.Exists(file))
                {
                    logger.Warn("CheckImgFile: 文件不存在: " + file);
                    return false;
                }
                // 先做格式白名单，避免进入后续重 IO
                string ext = Path.GetExtension(file);
                // Repeats the extension whitelist, so this method can also be called on its own
                // with any path.
                if (string.IsNullOrEmpty(ext) || !ImageExtensions.Contains(ext))
                {
                    return false;
                }
                // 读少量头部字段判断是否疑似非法
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Copies up to 16 read bytes into a stack buffer, and only the bytes
                        // actually read are passed on to the signature test.
                        Span<byte> headerBuffer = stackalloc byte[16];
                        byte[] readBuffer = new byte[16];
                        int read = fs.Read(readBuffer, 0, readBuffer.Length);
                        for (int i = 0; i < read; i++)
                        {
                            headerBuffer[i] = readBuffer[i];
                        }
                        // Fewer than 4 bytes counts as too short, even though some signatures need
                        // only 2.
                        if (read < 4)
                        {
                            logger.Warn("CheckImgFile: 文件头过短: " + file);
                            return false;
                        }
                        // A file whose leading bytes match none of the signatures is rejected
                        // before the costly GDI+ load.
                        if (!IsSupportedImageHeader(headerBuffer.Slice(0, read)))
                        {
                            logger.Warn("CheckImgFile: 头部签名不匹配: " + file);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("CheckImgFile: 读取头部失败 " + file + ": " + ex.Message);
                    return false;
                }
                // 最终：能调用 GDI+ 读取尺寸才视为有效
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(file))
                {
                    // The image must load with a positive width and height; the using block
                    // releases the file handle before the caller reopens it.
                    if (img.Width <= 0 || img.Height <= 0)
                    {
                        logger.Warn("CheckImgFile: 图像尺寸异常 " + file);
                        return false;
                    }
                }
                return true;
            }
            catch (OutOfMemoryException)
            {
                // GDI+ throws OutOfMemoryException for data it cannot decode, so that case is
                // logged with size and leading bytes.
                logger.Warn("CheckImgFile: 非法图片或内存不足: " + file + ", " + DescribeLocalFile(file));
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("CheckImgFile: 校验失败 " + file, ex);
                return false;
            }
        }

        private string DescribeLocalFile(string file)
        {
            try
            {
                // Returns a short text for logs and never throws: empty path, missing file, size
                // with up to 16 leading bytes as hex, or the error message.
                if (string.IsNullOrWhiteSpace(file)) return "path=empty";
                if (!File.Exists(file)) return "exists=false";

                var fileInfo = new System.IO.FileInfo(file);
                var headerBuffer = new byte[16];
                int read;
                // ReadWrite sharing allows the read even if another handle still has the file open
                // for writing.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    read = fs.Read(headerBuffer, 0, headerBuffer.Length);
                }
                // BitConverter renders bytes as dash-separated hex pairs, and an empty file yields
                // "empty".
                var header = read > 0
                    ? BitConverter.ToString(headerBuffer, 0, read)
                    : "empty";
                return $"size={fileInfo.Length}, header={header}";
            }
            catch (Exception ex)
            {
                return "meta_error=" + ex.Message;
            }
        }

        /// <summary>
        /// Takes the last path segment; a query string on a URL stays attached.
        /// </summary>
        public string GetFileName(string url)
        {
            return Path.GetFileName(url);
        }

        /// <summary>
        /// 隐藏日志中带签名的URL查询参数
        /// </summary>
        private static string RedactSignedUrls(string value)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return System.Text.RegularExpressions.Regex.Replace(value, "(https?://[^\\s\"'<>?]+)\\?[^\\s\"'<>]*", "$1?[redacted]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 缓存已下载文件，并清理超过10分钟的缓存项
        /// </summary>
        public void AddFileToCache(string url, string path)
        {
            // FileInfo here is the type with localPath and addTime used by downloadFile, not the
            // System.IO class.
            FileInfo info = new FileInfo();
            info.localPath = path;
            info.addTime = DateTime.Now;
            // An existing URL keeps its first path and time, so re-adding does not extend its
            // lifetime; a converted PDF is not stored under a URL already cached.
            if (!fileCache.ContainsKey(url))
            {
                fileCache.Add(url, info);
            }
            // Entries ten minutes old or older are evicted on every add, including one just kept
            // by the check above if it was already that old.
            fileCache.Where(a => a.Value.addTime <= DateTime.Now.AddMinutes(-10))
                .Select(a => a.Key)
                .ToList()
                .ForEach(a => fileCache.Remove(a));
        }

        /// <summary>
        /// 按纸张、打印类型与打印机名为每个文件匹配打印配置
        /// </summary>
        public void SetPrinterIndex(List<PrintFile> List, string printerName, int printType, string printerIndex = null)
        {
            // May return the cached list or an empty list after a failed refresh; both cases are
            // handled below.
            var printers = GetPrinterList();
            if (printers.Count == 0)
            {
                // With no printers, every file gets the event's PrinterIndex, or "Printer_1" when
                // the event carries none.
                string fallbackIndex = !string.IsNullOrEmpty(printerIndex) ? printerIndex : "Printer_1";
                foreach (PrintFile file in List)
                {
                    file.PrinterIndex = fallbackIndex;
                }
                logger.Error(string.Format("SetPrinterIndex: 打印机列表为空！全部 {0} 个文件兜底到 {1}（PrinterName={2}, PrintType={3}, 事件PrinterIndex={4}）", List.Count, fallbackIndex, printerName, printType, printerIndex));
                return;
            }
            foreach (PrintFile item in List)
            {
                string matchKind = null;
                // A match needs the same paper name, print type and printer name; the first match
                // in the list's sort order wins.
                PrinterInfo matched = printers.FirstOrDefault(a => a.PaperSize == item.paperprice.name && a.PrintType == printType && a.PrinterName == printerName);
                if (matched != null)
                {
                    matchKind = "三重匹配";
                }
                if (matched != null)
                {
                    item.PrinterIndex = matched.PrinterIndex;
                    logger.Debug("SetPrinterIndex: " + matchKind + "命中 → " + item.PrinterIndex + "（PaperSize=" + item.paperprice.name + ", Printer=" + printerName + "）");
                }
                else
                {
                    // Without a match, the event's index or "Printer_1" is used, and the warning
                    // lists every available configuration for diagnosis.
                    item.PrinterIndex = !string.IsNullOrEmpty(printerIndex) ? printerIndex : "Printer_1";
                    logger.Warn(string.Format("SetPrinterIndex: 匹配失败！兜底到 {0}（PaperSize={1}, PrinterName={2}, PrintType={3}, 事件PrinterIndex={4}），可用打印机: [{5}]",
                        item.PrinterIndex, item.paperprice.name, printerName, printType, printerIndex,
                        string.Join(", ", printers.Select(a => string.Format("{0}({1}/{2}/type={3})", a.PrinterIndex, a.PrinterName, a.PaperSize, a.PrintType)))));
                }
            }
        }

        /// <summary>
        /// 获取已启用且系统中存在的打印机配置列表（短时缓存，失败时降级使用缓存）
        /// </summary>
        public List<PrinterInfo> GetPrinterList()
        {
            DateTime now = DateTime.Now;
            // A list younger than 30 seconds is returned as the same instance, so callers share
            // it.
            if (_cachedPrinterList != null && now - _printerListCacheTime < PrinterListCacheTtl)
            {
                return _cachedPrinterList;
            }
            var result = new List<PrinterInfo>();
            try
            {
                // System printer names in a set; a null result becomes an empty set, which skips
                // every setting.
                var localPrinters = new HashSet<string>(LocalPrinter.GetLocalPrinters() ?? new List<string>());
                var settings = _printerConfigService.GetEnablePrinterSettings();
                var printerInfoRepository = new PrinterInfoRepository();
                // The sort map takes the first SortOrder for each printer name, so duplicate
                // repository rows do not break ToDictionary.
                var printerSortMap = printerInfoRepository.GetList()
                    .GroupBy(p => p.PrinterName)
                    .ToDictionary(g => g.Key, g => g.First().SortOrder);
                // Ordered by the printer's repository sort (0 when unknown), then the setting's
                // own sort, then name.
                foreach (var setting in settings
                    .OrderBy(s => printerSortMap.ContainsKey(s.PrinterName) ? printerSortMap[s.PrinterName] : 0)
                    .ThenBy(s => s.SortOrder)
                    .ThenBy(s => s.PrinterName))
                {
                    // Settings for printers no longer installed are skipped with a warning.
                    if (!localPrinters.Contains(setting.PrinterName))
                    {
                        logger.Warn("数据库中的打印机 '" + setting.PrinterName + "' 在系统中未找到，可能已被重命名或删除，跳过该配置");
                        continue;
                    }
                    PrinterInfo info = new PrinterInfo();
                    info.PrinterIndex = setting.PrinterSettingName;
                    info.PrinterName = setting.PrinterName;
                    info.PaperSize = setting.PaperSize;
                    info.SupportsColor = setting.SupportsColor;
                    info.CanDuplex = setting.CanDuplex;
                    info.PrintType = setting.PrintType;
                    info.SupportsImagePreDownload = true;
                    // A printer whose status cannot be read is reported as
                    // PrinterMonitor.StatusUnknown.
                    if (!PrinterMonitor.TryGetStatus(info.PrinterName, out int printerStatus))
                    {
                        printerStatus = PrinterMonitor.StatusUnknown;
                    }
                    info.PrinterStatus = printerStatus;
                    info.PrinterStatusStr = PrinterMonitor.GetPrinterStatus(info.PrinterName);
                    result.Add(info);
                }
                // The cache and its time are updated only after the loop completes, so a failure
                // partway keeps the previous cache.
                _cachedPrinterList = result;
                _printerListCacheTime = now;
                _printerListErrorStreak = 0;
                logger.Debug(string.Format("GetPrinterList 成功，共 {0} 台打印机", result.Count));
            }
            catch (Exception ex)
            {
                // On failure a non-empty cache is returned whatever its age; otherwise the empty
                // result stands and SetPrinterIndex falls back.
                _printerListErrorStreak++;
                logger.Error(string.Format("获取打印机列表失败 (连续{0}次), 异常类型: {1}, 消息: {2}", _printerListErrorStreak, ex.GetType().Name, ex.Message), ex);
                if (_cachedPrinterList != null && _cachedPrinterList.Count > 0)
                {
                    logger.Warn(string.Format("降级使用缓存的打印机列表，缓存时间: {0:yyyy-MM-dd HH:mm:ss}，共 {1} 台", _printerListCacheTime, _cachedPrinterList.Count));
                    result = _cachedPrinterList;
                }
                else
                {
                    logger.Error("无可用缓存，打印机列表为空，所有打印任务将使用event中的PrinterIndex或兜底到 Printer_1");
                }
            }
            return result;
        }

        private void AdminButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the merchant page after a password check. With no password set, the user is
            // first offered the setup page, and declining leads to a password prompt.
            if (string.IsNullOrEmpty(INI.OperationPassword))
            {
                PopWindow setupPop = new PopWindow("您还没有设置操作密码，是否前往设置？", PopInputType.TextBlock, "前往设置", "暂不设置");
                if (setupPop.ShowDialog() == true)
                {
                    try
                    {
                        App.GetMainWindow().SetContentSource("/Pages/SetOperationPasswordPage.xaml");
                    }
                    catch (Exception ex)
                    {
                        logger.Error("导航到密码设置页面失败", ex);
                        MessageBox.Show("打开密码设置页面失败，请手动前往设置页面", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // In this branch no password is stored, so the input is compared with a fixed
                    // literal.
                    PopWindow pop = new PopWindow("请输入操作密码", PopInputType.PasswordBox, "确认", "取消");
                    pop.ShowDialog();
                    if (pop.DialogResult == true)
                    {
                        if (pop.GetValue() == "123456")
                        {
                            // Opens the merchant login at the configured base URL with WebApi.i as
                            // a query parameter.
                            Process.Start(WebApi.url + "/mch/login?i=" + WebApi.i.ToString());
                            return;
                        }
                        MessageBox.Show("操作密码错误");
                    }
                }
            }
            else
            {
                PopWindow pop = new PopWindow("请输入操作密码", PopInputType.PasswordBox, "确认", "取消");
                pop.ShowDialog();
                if (pop.DialogResult == true)
                {
                    if (pop.GetValue() == INI.OperationPassword)
                    {
                        Process.Start(WebApi.url + "/mch/login?i=" + WebApi.i.ToString());
                        return;
                    }
                    MessageBox.Show("操作密码错误");
                }
            }
        }

        private void FullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            DisplayWindow.ShowWindow();
        }

        private void TutorialLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system open the link in the default handler, and errors
                // show a message box.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开教程链接失败：" + ex.Message, "提示");
            }
            e.Handled = true;
        }

        /// <summary>
        /// Each check attaches another Closed handler to the singleton window; a handler unchecks
        /// the view-model flag only while an APPID is stored.
        /// </summary>
        private void FloatWindowCheck_Checked(object sender, RoutedEventArgs e)
        {
            INI.AutoOpenFloatWindowEnable = true;
            floatWindow = FloatWindow.GetInstance();
            floatWindow.Closed += (a, b) =>
            {
                if (!string.IsNullOrEmpty(INI.APPID))
                {
                    viewModel.AutoOpenFloatWindowEnable = false;
                    viewModel.NotifyChange();
                }
            };
            floatWindow.Show();
        }

        private void FloatWindowCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears the setting first, then closes the window obtained by the last check or
            // auto-open.
            INI.AutoOpenFloatWindowEnable = false;
            floatWindow.Close();
        }

        private bool VerifyOperationPassword()
        {
            // With no stored password the prompt is compared with a fixed literal; cancelling
            // returns false without a message.
            string password = string.IsNullOrEmpty(INI.OperationPassword) ? "123456" : INI.OperationPassword;
            PopWindow pop = new PopWindow("请输入操作密码", PopInputType.PasswordBox, "确认", "取消");
            pop.ShowDialog();
            if (pop.DialogResult != true)
            {
                return false;
            }
            if (pop.GetValue() == password)
            {
                return true;
            }
            MessageBox.Show("操作密码错误");
            return false;
        }

        private void MobileScanCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by UpdatePrintModeUI itself; otherwise it applies the new scan
            // value with the current PC value.
            if (_suppressPrintModeEvents) return;
            ApplyPrintModeSettings(MobileScanCheck.IsChecked == true, INI.PCSelfPrintingEnable);
        }

        private void PCSelfPrintingCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPrintModeEvents) return;
            ApplyPrintModeSettings(INI.MobileScanEnable, PCSelfPrintingCheck.IsChecked == true);
        }

        /// <summary>
        /// Order matters: reject both off, build the confirmation from the current INI values,
        /// check the password, confirm, then write. Every refusal path restores the controls from
        /// INI.
        /// </summary>
        private void ApplyPrintModeSettings(bool mobile, bool pc)
        {
            if (!mobile && !pc)
            {
                MessageBox.Show("「顾客扫码自助打印」与「电脑直接打印」至少需要开启一种。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshPrintModeControls();
                return;
            }
            // Built before anything is written, because it compares the current INI values with
            // the requested ones.
            string confirmMessage = BuildPrintModeConfirmMessage(mobile, pc);
            if (!VerifyOperationPassword())
            {
                RefreshPrintModeControls();
                return;
            }
            if (confirmMessage != null)
            {
                PopWindow pop = new PopWindow(confirmMessage, PopInputType.TextBlock, "确定", "取消");
                if (pop.ShowDialog() != true)
                {
                    RefreshPrintModeControls();
                    return;
                }
            }
            // Computed before writing, by comparing the stored scan flag with the new one and
            // AllowMultiDeviceLogin with the new PC flag.
            bool needReconnect = INI.MobileScanEnable != mobile || INI.AllowMultiDeviceLogin != pc;
            try
            {
                INI.MobileScanEnable = mobile;
                INI.PCSelfPrintingEnable = pc;
                // Turning scan off also closes the floating and display windows, which only serve
                // scan orders.
                if (!mobile)
                {
                    if (floatWindow != null && floatWindow.IsLoaded)
                        floatWindow.Close();
                    DisplayWindow.CloseWindow();
                }
                RefreshPrintModeControls();
                logger.Info(string.Format("打印模式已更新：手机扫码打印={0}, 电脑拦截打印={1}", mobile, pc));
                // Reconnecting re-sends REG_EVENT with the new printMode token.
                if (needReconnect)
                {
                    ReconnectServer();
                }
            }
            catch (Exception ex)
            {
                logger.Error("更新打印模式失败", ex);
                MessageBox.Show("更新打印模式失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshPrintModeControls();
            }
        }

        private string BuildPrintModeConfirmMessage(bool mobile, bool pc)
        {
            // Asks for confirmation when going from both modes to scan-only, or when turning PC
            // printing on while multi-device login is off, or when turning scan off; otherwise it
            // returns null.
            if (INI.MobileScanEnable && INI.PCSelfPrintingEnable && mobile && !pc)
            {
                return "关闭「电脑直接打印」后，本机不再接收电脑打印任务，改为专职接收扫码订单；其他只开启扫码自助打印的电脑会被下线。是否继续？";
            }
            // Checked second, so turning PC on while scan stays on still asks when multi-device
            // login is off.
            if (!INI.AllowMultiDeviceLogin && pc)
            {
                return "开启「电脑直接打印」后，同账号可多台电脑同时在线，各自接收本机打印任务；扫码订单仍只由其中一台电脑接收。是否继续？";
            }
            if (!mobile)
            {
                return "关闭「顾客扫码自助打印」后，本机不再展示二维码，也不再接收扫码订单，只保留电脑直接打印。是否继续？";
            }
            return null;
        }

        /// <summary>
        /// Copies INI into the view model and redraws the panels; UpdatePrintModeUI suppresses the
        /// checkbox events while doing so.
        /// </summary>
        private void RefreshPrintModeControls()
        {
            viewModel.MobileScanEnable = INI.MobileScanEnable;
            viewModel.PCSelfPrintingEnable = INI.PCSelfPrintingEnable;
            viewModel.NotifyChange();
            UpdatePrintModeUI();
        }

        /// <summary>
        /// async void click handler: it checks login, scan mode and a live registered connection,
        /// then sends the request, with the button disabled while sending.
        /// </summary>
        private async void RequestMobileReceiverButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(AppSettingHelper.GetSettingString("APPID")))
                {
                    MessageBox.Show("请先登录后再申请接单。", "提示");
                    return;
                }
                if (!INI.MobileScanEnable)
                {
                    MessageBox.Show("请先勾选「顾客扫码自助打印」，再申请本机接单。", "提示");
                    return;
                }
                // Both the stored state and the live channel must agree before the request is
                // sent.
                if (_connectionState != ConnectionState.Connected || !mClient.isActive())
                {
                    MessageBox.Show("请等待连接成功后再申请本机接单。", "提示");
                    return;
                }
                logger.Info("申请接管手机扫码接单");
                RequestMobileReceiverButton.IsEnabled = false;
                // The reply arrives later through HandleEvent as MobileReceiverOn,
                // MobileReceiverOff or mobile_receiver_denied.
                await mClient.SendMessageAsync(new BizEvent(EventType.OTHER_EVENT, key, "Server V1.0.1", "request_mobile_receiver"));
            }
            catch (Exception ex)
            {
                logger.Error("申请接管扫码接单失败", ex);
                MessageBox.Show("申请接单失败：" + ex.Message, "错误");
            }
            finally
            {
                // Re-enabled from the connection state, so a drop during the send leaves the
                // button disabled.
                RequestMobileReceiverButton.IsEnabled = _connectionState == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Re-enables reconnect and replaces the client when it cannot be closed within 3 seconds
        /// or still reports active, then connects.
        /// </summary>
        private void ReconnectServer()
        {
            _autoReconnect = true;
            try
            {
                // Wait(3000) returns false on timeout; the old instance is then abandoned, and its
                // events fail the channel check in HandleEvent.
                if (!mClient.Close().Wait(3000) || mClient.isActive())
                {
                    mClient = new NettyCSharp.NettyClient(Host, Port);
                }
            }
            catch (Exception ex)
            {
                logger.Error("关闭旧连接失败，改用新的客户端实例", ex);
                mClient = new NettyCSharp.NettyClient(Host, Port);
            }
            ConnectServer();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes the mode controls on every visibility change, both showing and hiding.
            RefreshPrintModeControls();
            if ((bool)e.NewValue)
            {
                // May mark the page logged out and navigate away when credentials are missing.
                CheckLoginStatus();
                // A page that was logged out but now finds both credentials (after a login
                // elsewhere) takes back the main window, re-enables reconnect and connects.
                if (_loggedOut && !string.IsNullOrEmpty(AppSettingHelper.GetSettingString("APPID")) && !string.IsNullOrEmpty(AppSettingHelper.GetSettingString("Code")))
                {
                    App.GetMainWindow().IndexPage = this;
                    _loggedOut = false;
                    _autoReconnect = true;
                    ConnectServer();
                }
            }
        }

        /// <summary>
        /// Reads the default http handler command from the registry and opens a fixed address with
        /// that executable.
        /// </summary>
        private void WPSButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command", false);
            string browserPath = registryKey.GetValue("").ToString();
            // A quoted command keeps only the first quoted part; for example "\"C:\\b\\x.exe\" --
            // \"%1\"" gives C:\b\x.exe.
            if (browserPath.Contains("\""))
            {
                browserPath = browserPath.TrimStart('"');
                browserPath = browserPath.Substring(0, browserPath.IndexOf('"'));
            }
            registryKey.Close();
            Process.Start(browserPath, "https://platform.wps.cn");
        }

        private void SaveQrButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving needs a QR image with a source.
                if (Qr == null || Qr.Source == null)
                {
                    MessageBox.Show("尚未加载二维码", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Title = "保存二维码";
                dialog.Filter = "PNG 图片|*.png|JPEG 图片|*.jpg;*.jpeg|位图|*.bmp";
                dialog.FileName = string.Format("二维码_{0:yyyyMMdd_HHmmss}.png", DateTime.Now);
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                System.Windows.Controls.Image qrImage = Qr;
                // Renders at the actual layout size, or the declared size before layout; without
                // either it uses 200x200.
                int width = (int)Math.Ceiling(qrImage.ActualWidth > 0 ? qrImage.ActualWidth : qrImage.Width);
                int height = (int)Math.Ceiling(qrImage.ActualHeight > 0 ? qrImage.ActualHeight : qrImage.Height);
                if (width <= 0 || height <= 0)
                {
                    width = 200;
                    height = 200;
                }
                // Renders at 96 dpi, so one device-independent unit becomes one pixel.
                var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                // Measure and Arrange at the render size, so the image renders at that size even
                // when off screen.
                qrImage.Measure(new System.Windows.Size(width, height));
                qrImage.Arrange(new Rect(new System.Windows.Size(width, height)));
                renderBitmap.Render(qrImage);
                string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                System.Windows.Media.Imaging.BitmapEncoder encoder;
                // The encoder follows the chosen file extension, and anything else is saved as
                // PNG.
                switch (extension)
                {
                    case ".jpg":
                    case ".jpeg":
                        encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                        break;
                    case ".bmp":
                        encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                        break;
                    default:
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        break;
                }
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));
                using (FileStream stream = File.Create(dialog.FileName))
                {
                    encoder.Save(stream);
                }
                MessageBox.Show("保存成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                logger.Info("二维码已保存: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                logger.Error("保存二维码失败", ex);
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True as soon as one installed printer is missing from the repository; errors and an
        /// empty printer list give false.
        /// </summary>
        private bool HasNewPrintersToSetup()
        {
            try
            {
                var localPrinters = LocalPrinter.GetLocalPrinters();
                if (localPrinters == null || localPrinters.Count == 0)
                {
                    return false;
                }
                var printerInfoRepository = new PrinterInfoRepository();
                var existingPrinterNames = new HashSet<string>(printerInfoRepository.GetList().Select(p => p.PrinterName));
                foreach (string printerName in localPrinters)
                {
                    if (!existingPrinterNames.Contains(printerName))
                    {
                        logger.Info("发现新打印机：" + printerName);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("检测新打印机失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns installed printers missing from the repository, in system order; errors give an
        /// empty list.
        /// </summary>
        private List<string> GetNewPrinters()
        {
            try
            {
                var localPrinters = LocalPrinter.GetLocalPrinters();
                if (localPrinters == null || localPrinters.Count == 0)
                {
                    return new List<string>();
                }
                var printerInfoRepository = new PrinterInfoRepository();
                var existingPrinters = printerInfoRepository.GetList();
                var existingPrinterNames = new HashSet<string>(existingPrinters.Select(p => p.PrinterName));
                return localPrinters.Where(p => !existingPrinterNames.Contains(p)).ToList();
            }
            catch (Exception ex)
            {
                logger.Error("获取新打印机列表失败: " + ex.Message, ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Shows the selection window only when new printers exist. Only the count of the user's
        /// choice is logged.
        /// </summary>
        private void ShowPrinterSelectionDialog()
        {
            try
            {
                var newPrinters = GetNewPrinters();
                if (newPrinters.Count == 0)
                {
                    logger.Info("没有检测到新的打印机");
                    return;
                }
                logger.Info(string.Format("检测到 {0} 台新打印机，显示选择对话框", newPrinters.Count));
                var selectionWindow = new LorroNo.Windows.PrinterSelectionWindow(newPrinters);
                selectionWindow.Owner = App.GetMainWindow();
                selectionWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (selectionWindow.ShowDialog() == true)
                {
                    var selectedPrinters = selectionWindow.SelectedPrinters;
                    logger.Info(string.Format("用户选择了 {0} 台新打印机进行配置", selectedPrinters.Count));
                }
                else
                {
                    logger.Info("用户取消了新打印机选择，跳过配置");
                }
            }
            catch (Exception ex)
            {
                logger.Error("显示打印机选择对话框失败: " + ex.Message, ex);
                MessageBox.Show("显示打印机选择对话框时发生错误：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
