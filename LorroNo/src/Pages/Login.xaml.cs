/*
 * Drives a login page with two modes, chosen once at construction from a registry value: an
 * email/password mode that authenticates through a web call on a background thread, and an
 * APPID/Code mode that stores the entered values without any remote check. Both paths save the two
 * print-mode checkboxes before navigating; the checkboxes are linked so that at least one stays
 * ticked. NavigateAfterLogin then routes to the operation-password setup page when no operation
 * password is stored, and to the index page otherwise. A plain TextBox mirrors the PasswordBox so
 * the password can be revealed and copied, and both are cleared whenever the page becomes visible.
 */
using FirstFloor.ModernUI.Presentation;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using LorroNo.Print;
using MessageBox = System.Windows.MessageBox;

namespace LorroNo.Pages
{
    public partial class Login : System.Windows.Controls.Page
    {
        /// <summary>
        /// Prefilled from INI.LoginEmail in official mode and overwritten with the trimmed user
        /// name on each official login; the background login task reads this field rather than the
        /// text box.
        /// </summary>
        private string _email;

        /// <summary>
        /// Set on the UI thread in official mode before the background login task reads it.
        /// </summary>
        private string _password;

        /// <summary>
        /// Compared ordinally, so case matters, against the registry SN value; only an exact match
        /// turns on official mode.
        /// </summary>
        private const string OfficialSN = "Viot0lNypMsQesKl";

        // 标记位：在程序化设置复选框初值期间抑制联动回调。
        private bool _suppressPrintModeEvents;

        // 根据安装类型判断是否显示邮箱登录（仅官方安装显示，代理/定制安装隐藏）
        private bool _isOfficialMode = true;

        public Login()
        {
            this.InitializeComponent();
            // Must be set before ApplyLoginModeUI and the prefill branch below, because both read
            // it.
            _isOfficialMode = CheckIsOfficialInstall();
            ApplyLoginModeUI();
            InitializePrintModeSelection();
            if (_isOfficialMode)
            {
                // The chained assignment fills both the text box and the _email field from the
                // same stored value.
                TextBox_UserName.Text = this._email = INI.LoginEmail;
            }
            else
            {
                TextBox_UserName.Text = INI.APPID;
                // In APPID mode, both fields are prefilled from stored settings rather than from
                // the INI email.
                TextBox_Password.Password = AppSettingHelper.GetSettingString("Code");
            }
        }

        /// <summary>
        /// 检测是否为官方安装（SN == OfficialSN），官方显示邮箱登录，非官方显示APPID/Code登录
        /// </summary>
        private bool CheckIsOfficialInstall()
        {
            // Any exception while reading the registry falls through to the final return false, so
            // the page shows the APPID/Code mode.
            try
            {
                // Opened read-only; a missing key gives null, skips the block, and yields false.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Zenvinix\Setting", false))
                {
                    if (key != null)
                    {
                        object sn = key.GetValue("SN");
                        // The `as string` cast turns a non-string value into null, which never
                        // equals the constant; for example, a DWORD SN counts as non-official.
                        return string.Equals(sn as string, OfficialSN, StringComparison.Ordinal);
                    }
                }
            }
            catch
            {
                // 读取失败时按非官方处理（保守策略）
            }
            return false;
        }

        /// <summary>
        /// 根据安装类型切换登录页文案与显示控件
        /// </summary>
        private void ApplyLoginModeUI()
        {
            if (_isOfficialMode)
            {
                Label_UserName.Text = "邮箱地址";
                Label_Password.Text = "密码";
                Subtitle_Tip.Text = "欢迎回来，请登录您的账户";
                Icon_UserName.Text = "📧";
                Icon_Password.Text = "🔒";
                Button_Forgot.Visibility = Visibility.Visible;
                JoinPanel.Visibility = Visibility.Visible;
            }
            else
            {
                Label_UserName.Text = "APPID";
                Label_Password.Text = "Code";
                Subtitle_Tip.Text = "请输入授权方提供的 APPID 与 Code";
                Icon_UserName.Text = "🆔";
                Icon_Password.Text = "🔑";
                Button_Forgot.Visibility = Visibility.Collapsed;
                JoinPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 根据当前 INI 状态初始化登录页的打印模式复选框（不修改 INI）
        /// </summary>
        private void InitializePrintModeSelection()
        {
            // Raised so that PrintMode_Changed returns early if these programmatic assignments
            // trigger it.
            _suppressPrintModeEvents = true;
            Check_MobileQr.IsChecked = INI.MobileScanEnable;
            Check_PcIntercept.IsChecked = INI.PCSelfPrintingEnable;
            // If both stored flags are off, mobile QR is ticked as the default; INI is left
            // unchanged until SavePrintMode runs.
            if (Check_MobileQr.IsChecked != true && Check_PcIntercept.IsChecked != true)
            {
                Check_MobileQr.IsChecked = true;
            }
            _suppressPrintModeEvents = false;
        }

        /// <summary>
        /// 联动：取消一个复选框时自动勾选另一个，确保两者至少选一个。
        /// 程序化设置期间通过 _suppressPrintModeEvents 抑制回调。
        /// </summary>
        private void PrintMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPrintModeEvents)
            {
                return;
            }

            // Acts only when this change left both boxes unticked. For example, unticking mobile
            // QR while PC printing is already unticked ticks PC printing, and vice versa.
            if (Check_MobileQr.IsChecked != true && Check_PcIntercept.IsChecked != true)
            {
                // Keeps the re-tick below from re-entering this handler.
                _suppressPrintModeEvents = true;
                if (sender == Check_MobileQr)
                {
                    Check_PcIntercept.IsChecked = true;
                }
                else
                {
                    Check_MobileQr.IsChecked = true;
                }
                _suppressPrintModeEvents = false;
            }
        }

        /// <summary>
        /// 保存打印模式选择；至少选一个，否则提示并返回 false。
        /// </summary>
        private bool SavePrintMode()
        {
            // Comparing with true maps an unset (null) IsChecked to false.
            bool mobileEnabled = Check_MobileQr.IsChecked == true;
            bool pcEnabled = Check_PcIntercept.IsChecked == true;

            // Reached only if both boxes end up unticked; nothing is written to INI in that case.
            if (!mobileEnabled && !pcEnabled)
            {
                MessageBox.Show("请至少开启一种打印模式：顾客扫码自助打印 或 电脑直接打印！");
                return false;
            }

            INI.MobileScanEnable = mobileEnabled;
            INI.PCSelfPrintingEnable = pcEnabled;
            return true;
        }


        /// <summary>
        /// 显示/隐藏密码（查看模式拷贝到文本框，确保支持粘贴）
        /// </summary>
        private void PasswordRevealButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the plain box's current visibility to decide the direction of the toggle.
            SetPasswordVisible(TextBox_PasswordPlain.Visibility != Visibility.Visible);
        }

        /// <summary>
        /// 明文文本框内容变化时同步到 PasswordBox，保证后续登录传值一致
        /// </summary>
        private void TextBox_PasswordPlain_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the PasswordBox current while the plain box is shown, because login() reads
            // only TextBox_Password.Password.
            TextBox_Password.Password = TextBox_PasswordPlain.Text;
        }

        /// <summary>
        /// 登录页显示时清空密码框，保证始终显示占位提示
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is the boxed new IsVisible value; only the transition to visible clears the
            // fields.
            if ((bool)e.NewValue)
            {
                ClearPassword();
            }
        }

        /// <summary>
        /// 清空登录页所有密码输入框，并恢复为隐藏状态
        /// </summary>
        private void ClearPassword()
        {
            TextBox_PasswordPlain.Text = string.Empty;
            TextBox_Password.Password = string.Empty;
            // The plain box is emptied first, so even if it was showing, the sync-back inside
            // SetPasswordVisible copies an empty string.
            SetPasswordVisible(false);
        }

        /// <summary>
        /// 切换密码显示与隐藏：保证「查看模式」使用可复制的 TextBox（PasswordBox 默认不允许复制）。
        /// </summary>
        private void SetPasswordVisible(bool visible)
        {
            if (visible)
            {
                // 显示：PasswordBox -> TextBox（可复制）
                TextBox_PasswordPlain.Text = TextBox_Password.Password;
                TextBox_Password.Visibility = Visibility.Collapsed;
                TextBox_PasswordPlain.Visibility = Visibility.Visible;
                // Puts the caret after the copied text so that typing continues at the end.
                TextBox_PasswordPlain.CaretIndex = TextBox_PasswordPlain.Text.Length;
                TextBox_PasswordPlain.Focus();
            }
            else
            {
                // 隐藏：TextBox 内容同步回 PasswordBox（防止用户编辑后丢失）
                if (TextBox_PasswordPlain.Visibility == Visibility.Visible)
                {
                    TextBox_Password.Password = TextBox_PasswordPlain.Text;
                }
                TextBox_PasswordPlain.Visibility = Visibility.Collapsed;
                TextBox_Password.Visibility = Visibility.Visible;
                TextBox_Password.Focus();
            }

            // Both the tooltip and the icon describe the action the next click will perform; the
            // icon changes only when the button content is a TextBlock.
            PasswordRevealButton.ToolTip = visible ? "隐藏密码" : "显示密码";
            if (PasswordRevealButton.Content is TextBlock icon)
            {
                icon.Text = visible ? "🙈" : "👁";
            }
        }

        /// <summary>
        /// 打开合作伙伴入驻页面
        /// </summary>
        private void Button_Click_JoinUs(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.partner-site.example/yunprint-joinus.html");
        }

        /// <summary>
        /// 登录按钮点击：根据安装类型分发到官方邮箱登录或 APPID/Code 登录
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            login();
        }

        /// <summary>
        /// 统一登录入口：官方模式走邮箱密码接口，非官方模式直接校验并跳转
        /// </summary>
        private void login()
        {
            // Both inputs are trimmed, so leading and trailing spaces are dropped from the
            // password too; `?.` keeps a null value from throwing.
            string username = TextBox_UserName.Text?.Trim();
            string password = TextBox_Password.Password?.Trim();

            if (_isOfficialMode)
            {
                _email = username;
                _password = password;
                if (string.IsNullOrEmpty(_email))
                {
                    MessageBox.Show("请输入邮箱！");
                    return;
                }
                if (string.IsNullOrEmpty(_password))
                {
                    MessageBox.Show("请输入密码！");
                    return;
                }

                // 登录前先保存打印模式，避免登录成功时因选择为空被阻止
                if (!SavePrintMode())
                {
                    return;
                }

                // The web call runs on the thread pool, and every message box goes back to the UI
                // thread through Dispatcher.BeginInvoke. login() returns before the result
                // arrives.
                Task.Run(() =>
                {
                    // 执行登录操作
                    YunPrintAccountInfo accountInfo = WebApi.LoginByEmail(_email, _password);
                    // A null result means the login failed and falls through to the failure
                    // message at the end.
                    if (accountInfo != null)
                    {
                        // A successful call whose yunprint flag is false saves nothing and shows a
                        // permission message instead.
                        if (accountInfo.yunprint)
                        {
                            // 将登录状态保存到配置中
                            AppSettingHelper.UpdateSettingString("APPID", accountInfo.appid);
                            // APPID, Code and the email are saved from the worker thread, before
                            // navigation is queued.
                            AppSettingHelper.UpdateSettingString("Code", accountInfo.code);
                            INI.LoginEmail = _email;
                            // 跳转到主页
                            NavigateAfterLogin(accountInfo);
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("账号未开通云打印权限，请重新注册新的账号，或者联系平台客服授权！");
                            }));
                        }

                        // Skips the generic failure message after either branch above.
                        return;
                    }

                    Dispatcher.BeginInvoke(new Action(() => { MessageBox.Show("登录失败，请确认邮箱、密码是否正确！"); }));
                });
                return;
            }

            // From here on, non-official mode: only non-emptiness is checked, with no remote call.
            if (string.IsNullOrEmpty(username))
            {
                MessageBox.Show("请输入 APPID！");
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show("请输入 Code！");
                return;
            }

            // 非官方登录直接使用用户输入的 APPID + Code
            AppSettingHelper.UpdateSettingString("APPID", username);
            AppSettingHelper.UpdateSettingString("Code", password);
            if (!SavePrintMode())
            {
                return;
            }

            NavigateAfterLogin(null);
        }

        /// <summary>
        /// 登录成功后跳转主页（官方账户登录时把用户信息一并下发给 IndexPage）
        /// </summary>
        /// <param name="user_info">官方邮箱登录返回的门店信息；非官方模式传 null</param>
        private void NavigateAfterLogin(YunPrintAccountInfo user_info)
        {
            var page = "/Pages/IndexPage.xaml";
            // A null or empty stored operation password sends the user through the setup page
            // first, and that page then moves on to the index page.
            if (String.IsNullOrEmpty(INI.OperationPassword))
            {
                page = "/Pages/SetOperationPasswordPage.xaml";
            }
            // Marshalled to the UI thread because this method is also called from the background
            // login task.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var mainWindow = App.GetMainWindow();
                mainWindow.YunPrintAccountInfo = user_info;
                mainWindow.SetContentSource(page);
                // IndexPage is updated directly only when it already exists and account info is
                // present; the info is also stored on mainWindow.YunPrintAccountInfo above.
                if (mainWindow.IndexPage != null && user_info != null)
                {
                    mainWindow.IndexPage.SetYunPrintAccountInfo(user_info);
                }
            }));
        }


        // 忘记密码
        private void Button_Click_ForgotPassword(object sender, RoutedEventArgs e)
        {
            // 打开系统默认浏览器访问找回密码页面
            Process.Start("https://www.partner-site.example/forgetpassword.html");
        }

        /// <summary>
        /// 教程链接点击：使用默认浏览器打开 WPF Hyperlink 的 Uri
        /// </summary>
        private void TutorialLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute opens the URI with the system's default handler; any failure is
                // reported in a message box instead of propagating.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开教程链接失败：" + ex.Message);
            }
            // Marks the event handled after either outcome, so it does not go on to further
            // handlers.
            e.Handled = true;
        }

        /// <summary>
        /// 输入框支持回车直接触发登录（无需先点空白处让输入框失焦）
        /// </summary>
        private void TextBox_UserName_KeyDown(object sender, KeyEventArgs e)
        {
            // Key.Return is the Enter key, so pressing Enter behaves like clicking the login
            // button.
            if (e.Key == Key.Return)
            {
                login();
            }
        }
    }
}
