/*
 * Lets the user store an operation password of at least six characters in INI.OperationPassword,
 * or skip by storing a fixed value. Either way it then shows the index page, and the stored value
 * is no longer empty.
 */
using LorroNo.Print;
using System.Windows;
using System.Windows.Controls;

namespace LorroNo.Pages
{
    /// <summary>
    /// 设置操作密码
    /// </summary>
    public partial class SetOperationPasswordPage : Page
    {
        public SetOperationPasswordPage()
        {
            InitializeComponent();
        }

        private void UpdatePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Length counts characters in the entered string; anything shorter than six shows a
            // message and keeps the user on this page.
            if (OperationPasswordBox.Password.Length < 6)
            {
                MessageBox.Show("操作密码不小6位");
            }
            else
            {
                INI.OperationPassword = OperationPasswordBox.Password;
                App.GetMainWindow().SetContentSource("/Pages/IndexPage.xaml");
            }
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Skipping stores a fixed value, so the empty-password check in the login page no
            // longer routes here.
            INI.OperationPassword = "123456";
            App.GetMainWindow().SetContentSource("/Pages/IndexPage.xaml");
        }
    }
}
