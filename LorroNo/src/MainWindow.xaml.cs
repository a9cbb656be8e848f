/*
 * Hosts pages in a Frame, chosen by source strings that menu items carry in their Tag. CreatePage
 * builds each page. Only IndexPage and Settings instances are cached in _pages and reused; other
 * pages are rebuilt on every visit. The window also holds shared state, such as shop info, that
 * other windows read through App.GetMainWindow. Back history is removed after every navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using LorroNo.Content;
using LorroNo.Pages;
using LorroNo.Print;

namespace LorroNo
{
    /// <summary>
    /// 主窗口：顶部菜单 + 页面区域。首页（服务端连接）和设置页只创建一次，其余页面每次进入时重新创建
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>隐藏设置页中的“检查更新”</summary>
        public static bool HideUpdater = false;

        /// <summary>主窗口关闭时调用</summary>
        public static Action onClosing;

        /// <summary>
        /// Static and replaceable by RefreshAppName. Windows opened afterwards pick up the new
        /// name.
        /// </summary>
        public static string AppName = Properties.Resources.AppName;

        /// <summary>
        /// Keys ignore case, matching CreatePage's lower-case comparison, so differently cased
        /// sources reach the same cached page.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _pages = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);

        public MainWindow()
        {
            InitializeComponent();
            Title = AppName;
            Icon = Imaging.CreateBitmapSourceFromHIcon(Properties.Resources.logo.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        public IndexPage IndexPage { get; set; }
        public PrinterList PrinterListUserControl { get; set; }
        public ShopInfo ShopInfo { get; set; }
        public YunPrintAccountInfo YunPrintAccountInfo { get; set; }
        /// <summary>本机是否负责接收手机扫码订单</summary>
        public bool MobileReceiverActive { get; set; }

        /// <summary>显示地址对应的页面</summary>
        public void SetContentSource(string source)
        {
            if (!_pages.TryGetValue(source, out FrameworkElement page))
            {
                page = CreatePage(source);
                if (page is IndexPage || page is Settings)
                {
                    _pages[source] = page;
                }
            }
            ContentFrame.Navigate(page);
            // The app name is fetched again on every visit to the index page.
            if (page is IndexPage)
            {
                RefreshAppName();
            }
        }

        private static FrameworkElement CreatePage(string source)
        {
            // An unknown source throws ArgumentException, which includes a menu item with an
            // unexpected Tag.
            switch (source.ToLowerInvariant())
            {
                case "/pages/indexpage.xaml": return new IndexPage();
                case "/pages/login.xaml": return new Login();
                case "/pages/setoperationpasswordpage.xaml": return new SetOperationPasswordPage();
                case "/pages/printerlist.xaml": return new PrinterList();
                case "/content/orderlistcontent.xaml": return new ControlsStylesDataGrid();
                case "/pages/settings.xaml": return new Settings();
                default: throw new ArgumentException("未知页面：" + source);
            }
        }

        /// <summary>已登录（有 APPID）时，用平台下发的应用名称作为程序名</summary>
        private void RefreshAppName()
        {
            string appId = INI.APPID;
            if (string.IsNullOrEmpty(appId))
            {
                return;
            }
            // The web call runs on a background thread. The title is set through the Dispatcher
            // because window properties must be changed on the UI thread.
            Task.Run(() =>
            {
                try
                {
                    AppInfo appInfo = WebApi.GetAppLogoAndName(appId);
                    if (appInfo != null && !string.IsNullOrEmpty(appInfo.appname))
                    {
                        AppName = appInfo.appname;
                        Dispatcher.BeginInvoke(new Action(() => Title = AppName));
                    }
                }
                catch (Exception ex)
                {
                    // On failure only a log entry is written, and the title stays as it was.
                    App.Logger.Error("获取应用名称失败", ex);
                }
            });
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            // Menu items must carry their page path as a string in Tag.
            SetContentSource((string)((FrameworkElement)sender).Tag);
        }

        private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // 不保留后退记录，页面只通过菜单切换
            while (ContentFrame.CanGoBack)
            {
                ContentFrame.RemoveBackEntry();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This static hook may be null, in which case closing does nothing extra.
            onClosing?.Invoke();
        }
    }
}
