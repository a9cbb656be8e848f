/*
 * Shows a message window in the bottom-right corner of the work area and closes it after a given
 * number of seconds using a DispatcherTimer. The constructor is private, so
 * ShowNotificationWithDelay is the only way to create one.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace LorroNo
{
    /// <summary>
    /// 屏幕右下角的置顶通知，显示若干秒后自动关闭
    /// </summary>
    public partial class NotificationWindow : Window
    {
        private NotificationWindow(string title, string message, string icon)
        {
            InitializeComponent();
            IconText.Text = icon;
            TitleText.Text = title;
            MessageText.Text = message;
            Loaded += (s, e) =>
            {
                // Positioned in Loaded because ActualWidth and ActualHeight are only known after
                // layout. The window sits 10 pixels from the corner.
                Left = SystemParameters.WorkArea.Right - ActualWidth - 10;
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - 10;
            };
        }

        public static void ShowNotificationWithDelay(string title, string message, string icon, int seconds)
        {
            var window = new NotificationWindow(title, message, icon);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (s, e) =>
            {
                // Stopping the timer makes it fire only once.
                timer.Stop();
                window.Close();
            };
            window.Show();
            timer.Start();
        }
    }
}
