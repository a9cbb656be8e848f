/*
 * A modal dialog that works in one of three modes chosen by PopInputType: text input, password
 * input or message display. Only the control for that mode is made visible, and input controls get
 * focus when the window loads. OK and Cancel set DialogResult, which closes a window shown with
 * ShowDialog and becomes the value ShowDialog returns. GetValue reads the control that belongs to
 * the chosen mode.
 */
using System.Windows;
using FirstFloor.ModernUI.Presentation;

namespace LorroNo
{
    /// <summary>
    /// 通用对话框：输入文本、输入密码，或显示一段提示（PopViewModel.Value）
    /// </summary>
    public partial class PopWindow : Window
    {
        private readonly PopInputType _inputType;

        public PopWindow(string title, PopInputType inputType, string okText, string cancelText)
        {
            InitializeComponent();
            _inputType = inputType;
            Title = MainWindow.AppName;
            TitleText.Text = title;
            OkButton.Content = okText;
            CancelButton.Content = cancelText;
            // PopViewModel is created by its property initializer before this constructor body
            // runs, so the binding gets the same instance that callers later fill through Value.
            DataContext = PopViewModel;
            switch (inputType)
            {
                case PopInputType.TextBox:
                    InputTextBox.Visibility = Visibility.Visible;
                    Loaded += (s, e) => InputTextBox.Focus();
                    break;
                case PopInputType.PasswordBox:
                    InputPasswordBox.Visibility = Visibility.Visible;
                    Loaded += (s, e) => InputPasswordBox.Focus();
                    break;
                // Any other PopInputType value shows the message text.
                default:
                    MessageText.Visibility = Visibility.Visible;
                    break;
            }
        }

        public PopViewModel PopViewModel { get; } = new PopViewModel();

        /// <summary>输入的内容（提示框返回提示文字）</summary>
        public string GetValue()
        {
            switch (_inputType)
            {
                case PopInputType.TextBox:
                    return InputTextBox.Text;
                case PopInputType.PasswordBox:
                    return InputPasswordBox.Password;
                default:
                    return PopViewModel.Value;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    public class PopViewModel : NotifyPropertyChanged
    {
        private string _value;

        /// <summary>提示框显示的文字</summary>
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Raising the change lets the bound message text update even after the window is
                // shown.
                OnPropertyChanged(nameof(Value));
            }
        }
    }
}
