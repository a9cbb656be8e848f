/*
 * Code-behind for the settings page: a UserControl whose constructor only loads its XAML through
 * InitializeComponent and holds no view model or other logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using LorroNo.Services;
using Panel = System.Windows.Controls.Panel;

using LorroNo.Print;

namespace LorroNo.Pages
{
    /// <summary>
    /// Settings.xaml 的交互逻辑，无ViewModel
    /// </summary>
    public partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
