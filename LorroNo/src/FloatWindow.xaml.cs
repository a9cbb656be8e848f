/*
 * Keeps a single floating window that shows the shop QR code and the program name through
 * FloatWindowContext. GetInstance creates it under a lock and returns the same window until it is
 * closed. The window is centred near the top of the primary screen, is hidden from the taskbar,
 * and can be dragged with the left mouse button.
 */
using System.Windows;
using FirstFloor.ModernUI.Presentation;

namespace LorroNo
{
    /// <summary>
    /// 悬浮框
    /// </summary>
    public partial class FloatWindow : Window
    {
        private static FloatWindow _instance;
        private static object _lock=new object();
        public static FloatWindow GetInstance()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new FloatWindow();
                    _instance.Closed += (a, b) => { _instance = null; };
                    // The new window is returned without being shown, so the caller must call
                    // Show.
                    return _instance;
                }
                else
                {
                    return _instance;
                }
            }

        }

        private FloatWindowContext floatWindowContext=new FloatWindowContext();
        private FloatWindow()
        {
            InitializeComponent();
            // Uses the Width set in XAML to centre the window horizontally on the primary screen.
            Left = SystemParameters.PrimaryScreenWidth / 2 - this.Width / 2;
            Top = 50;
            ShowInTaskbar = false;
            this.DataContext = floatWindowContext;
            this.Loaded += (object sender, RoutedEventArgs e) =>
            {
                // The QR code is refreshed every time the window loads.
                floatWindowContext.NotifyChange();
            };
            this.MouseLeftButtonDown += (sender, e) =>
            {
                DragMove();
            };
        }
    }

    /// <summary>
    /// 悬浮框的数据：店铺二维码与程序名
    /// </summary>
    public class FloatWindowContext : NotifyPropertyChanged
    {
        public QrCodeImageSource Qr { get; } = new QrCodeImageSource();

        public string StrAppName
        {
            get { return MainWindow.AppName; }
        }

        public void NotifyChange()
        {
            Qr.Refresh(App.GetMainWindow()?.ShopInfo?.qrcode);
            // A null property name signals that all properties changed, so StrAppName is read
            // again, picking up a name RefreshAppName may have replaced.
            OnPropertyChanged(null);
        }
    }
}
