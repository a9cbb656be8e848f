/*
 * Shows one print order's document, page and copy counts, price and payment QR code, and polls the
 * payment status every two seconds. A successful poll sets Paid and closes the window. Closing by
 * any other route leaves Paid false, and the owner reads Paid from its Closed handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorroNo.Print;

namespace LorroNo.PrintQueueMonitor
{
    /// <summary>
    /// 电脑直接打印的付款窗口：显示价格和付款二维码，定时查询是否已付款
    /// </summary>
    public partial class PrintPayWindow : Window
    {
        private readonly string _orderId;
        private readonly DispatcherTimer _payStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Prevents overlapping polls when a status request takes longer than the timer interval.
        /// </summary>
        private bool _checking;

        public PrintPayWindow(string documentName, int pages, int copies, float price, PrintPayQrCodeResult payCode)
        {
            InitializeComponent();
            _orderId = payCode.order_id;
            DocumentText.Text = documentName;
            DetailText.Text = $"{pages} 页 × {copies} 份";
            PriceText.Text = $"￥{price:0.00}";
            var qrCode = new QrCodeImageSource();
            DataContext = qrCode;
            qrCode.Refresh(payCode.qrcode);
            _payStatusTimer.Tick += PayStatusTimer_Tick;
            _payStatusTimer.Start();
            // Stopping the timer on close also tells a poll still in flight that the window is
            // gone.
            Closed += (s, e) => _payStatusTimer.Stop();
        }

        /// <summary>顾客是否已付款</summary>
        public bool Paid { get; private set; }

        private async void PayStatusTimer_Tick(object sender, EventArgs e)
        {
            if (_checking)
            {
                return;
            }
            _checking = true;
            // The web call runs on the thread pool so the UI stays responsive, and the code after
            // await resumes on the UI thread.
            bool paid = await Task.Run(() => WebApi.PrintPayStatus(_orderId));
            _checking = false;
            // A poll that finishes after the window was closed finds the timer stopped, so it
            // neither sets Paid nor closes the window again.
            if (paid && _payStatusTimer.IsEnabled)
            {
                Paid = true;
                Close();
            }
        }

        /// <summary>
        /// Cancelling closes the window with Paid still false, which the owner treats as unpaid.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
