/*
 * Dialog window whose heading label shows the given title; its buttons set DialogResult, so
 * ShowDialog returns true on commit and false on cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorroNo
{
    /// <summary>
    /// RegWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RegWindow : Window
    {
        public RegWindow(string title= "请设置独立版授权SN信息")
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            InitializeComponent();
            Width = 300;
            Height = 150;
            
            Theme.Content = title;

        }

        private void Commit(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult on a window opened by ShowDialog closes it.
            DialogResult = false;
        }

    }
}
