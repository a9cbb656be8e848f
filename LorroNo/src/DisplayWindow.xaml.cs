/*
 * Shows the shop QR code in a full-screen window, with at most one instance at a time. ShowWindow
 * creates the window or brings the existing one forward. The Closed handler clears the static
 * field, so the next call builds a new window, and Esc or a double-click closes it.
 */
using System.Windows;
using System.Windows.Input;

namespace LorroNo
{
    /// <summary>
    /// 全屏展示店铺二维码，供顾客扫码下单
    /// </summary>
    public partial class DisplayWindow : Window
    {
        private static DisplayWindow _instance;

        private readonly QrCodeImageSource _qrCode = new QrCodeImageSource();

        private DisplayWindow()
        {
            InitializeComponent();
            DataContext = _qrCode;
            AppNameText.Text = MainWindow.AppName;
            // The QR code is read once, here, so an open window keeps its image if the shop info
            // changes later.
            _qrCode.Refresh(App.GetMainWindow()?.ShopInfo?.qrcode);
        }

        /// <summary>打开全屏二维码，已打开时切到前台</summary>
        public static void ShowWindow()
        {
            if (_instance == null)
            {
                _instance = new DisplayWindow();
                _instance.Closed += (s, e) => _instance = null;
                _instance.Show();
            }
            _instance.Activate();
        }

        public static void CloseWindow()
        {
            _instance?.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
