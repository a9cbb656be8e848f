/*
 * A WPF dialog for one named print configuration of a printer: it lets the user view it, create
 * it, edit it or delete it, and hands the loading, validation, saving and deletion to the
 * ConfigContent element. The constructor reads the printer's enabled flag from
 * PrinterInfoRepository first, because InitializeWindow and every edit or delete guard depend on
 * it. It then sets up the title and buttons, and then loads or creates the configuration. Edit
 * mode lives in _isEditMode, and EnterEditMode and ExitEditMode copy it to ConfigContent and to
 * the Edit, Save and Cancel buttons. A DialogResult of true tells the caller that a configuration
 * was created or deleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorroNo.Repo;

namespace LorroNo.Windows
{
    public partial class PrinterConfigWindow : Window
    {
        private string _printerName;
        private string _configName;
        /// <summary>
        /// Set to true by EnterEditMode and to false by ExitEditMode. CloseBtn_Click and OnClosing
        /// read it to decide whether to ask before discarding changes.
        /// </summary>
        private bool _isEditMode = false;
        /// <summary>
        /// Fixed at construction. A new configuration starts in edit mode, hides Edit and Delete,
        /// and closes with DialogResult true after its first successful save.
        /// </summary>
        private bool _isNewConfig = false;
        /// <summary>
        /// Starts as true, so a repository failure in CheckPrinterStatus leaves the window fully
        /// usable rather than locked.
        /// </summary>
        private bool _isPrinterEnabled = true;
        private PrinterInfoRepository _printerInfoRepo;

        public PrinterConfigWindow(string printerName, string configName = null, bool isNew = false)
        {
            // This must run first, because every later step writes to named elements such as
            // PrinterNameText and ConfigContent.
            InitializeComponent();

            _printerName = printerName;
            _configName = configName;
            _isNewConfig = isNew;
            _printerInfoRepo = new PrinterInfoRepository();

            // 检查打印机是否被禁用
            CheckPrinterStatus();

            // InitializeWindow needs the enabled flag set just above. LoadConfiguration still runs
            // when a disabled printer makes the window close itself on Loaded.
            InitializeWindow();
            LoadConfiguration();
        }

        /// <summary>
        /// 检查打印机是否被禁用
        /// </summary>
        private void CheckPrinterStatus()
        {
            try
            {
                _isPrinterEnabled = _printerInfoRepo.IsPrinterEnabled(_printerName);
            }
            catch (Exception)
            {
                _isPrinterEnabled = true; // 出错时默认为可用
            }
        }

        /// <summary>
        /// 刷新打印机状态
        /// </summary>
        private void RefreshPrinterStatus()
        {
            // This re-reads the flag. If the printer became disabled during editing, the window
            // leaves edit mode through ExitEditMode without calling ConfigContent.CancelEdit.
            CheckPrinterStatus();
            
            // 如果打印机被禁用，强制退出编辑模式
            if (_isEditMode && !_isPrinterEnabled)
            {
                MessageBox.Show("打印机已被禁用，退出编辑模式。", "提示", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                ExitEditMode();
            }

            // 更新按钮状态
            UpdateButtonsForPrinterStatus();
        }

        /// <summary>
        /// 根据打印机状态更新按钮
        /// </summary>
        private void UpdateButtonsForPrinterStatus()
        {
            // Only the disabled case and the view-mode case change visibility. In edit mode, or
            // for a new configuration, the buttons set by EnterEditMode stay as they are.
            if (!_isPrinterEnabled && !_isNewConfig)
            {
                // 打印机被禁用时，只显示查看模式按钮
                EditBtn.Visibility = Visibility.Collapsed;
                DeleteBtn.Visibility = Visibility.Collapsed;
                DisabledWarningPanel.Visibility = Visibility.Visible;
            }
            else if (!_isEditMode && !_isNewConfig)
            {
                // 打印机启用且非编辑模式
                EditBtn.Visibility = Visibility.Visible;
                DeleteBtn.Visibility = Visibility.Visible;
                DisabledWarningPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 初始化窗口
        /// </summary>
        private void InitializeWindow()
        {
            PrinterNameText.Text = _printerName;
            
            // 如果打印机被禁用且不是新建配置，禁用编辑功能
            if (!_isPrinterEnabled && !_isNewConfig)
            {
                // For a disabled printer with an existing configuration, the early return below
                // keeps the window in view mode with Edit and Delete hidden, so it can only be
                // read.
                WindowTitleText.Text = "配置详情 - " + _configName + " (打印机已禁用)";
                this.Title = "配置详情 - " + _configName + " (打印机已禁用)";
                
                // 禁用编辑和删除按钮
                EditBtn.Visibility = Visibility.Collapsed;
                DeleteBtn.Visibility = Visibility.Collapsed;
                DisabledWarningPanel.Visibility = Visibility.Visible;
                return;
            }
            
            // 如果打印机被禁用但是新建配置，也不允许创建
            if (_isNewConfig && !_isPrinterEnabled)
            {
                WindowTitleText.Text = "新建打印配置 - 打印机已禁用";
                this.Title = "新建打印配置 - 打印机已禁用";
                
                MessageBox.Show("该打印机已被禁用，无法新建配置！", 
                    "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                // 构造时窗口还未以对话框显示，不能设置 DialogResult：显示后再关闭
                this.Loaded += (s, e) =>
                {
                    // Setting DialogResult assumes the window was opened with ShowDialog; on a
                    // window shown modelessly WPF throws instead.
                    this.DialogResult = false;
                    this.Close();
                };
                return;
            }
            
            // 正常情况下的标题设置
            if (_isNewConfig)
            {
                WindowTitleText.Text = "新建打印配置";
                this.Title = "新建打印配置";
                EditBtn.Visibility = Visibility.Collapsed;
                DeleteBtn.Visibility = Visibility.Collapsed;
                // 新建配置，进入编辑模式
                EnterEditMode();
            }
            else
            {
                WindowTitleText.Text = "配置详情 - " + _configName;
                this.Title = "配置详情 - " + _configName;
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                if (ConfigContent == null)
                {
                    MessageBox.Show("配置控件初始化失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The printer name is passed before any load or create, so both calls below act
                // for this printer.
                ConfigContent.SetPrinterName(_printerName);
                
                // For an existing configuration with a null or empty name, neither branch runs and
                // nothing is loaded.
                if (!_isNewConfig && !String.IsNullOrEmpty(_configName))
                {
                    ConfigContent.LoadConfiguration(_configName);
                }
                else if (_isNewConfig)
                {
                    ConfigContent.CreateNewConfiguration();
                }
            }
            catch (Exception ex)
            {
                // The stack trace is added to the message, so the user sees where the load failed,
                // not only why.
                MessageBox.Show("加载配置失败：" + ex.Message + "\n\n详细信息：" + ex.StackTrace, 
                    "配置加载错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 编辑按钮点击事件
        /// </summary>
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            // This uses the flag read at construction, or at the last RefreshPrinterStatus. A
            // printer disabled after the window opened is not noticed here.
            if (!_isPrinterEnabled)
            {
                MessageBox.Show("该打印机已被禁用，无法编辑配置！\n请先启用打印机后再进行操作。", 
                    "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            EnterEditMode();
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failed validation returns without a message from this method, and the window
                // stays in edit mode so the user can correct the input.
                if (!ConfigContent.ValidateConfiguration())
                {
                    return;
                }

                // A false result keeps edit mode and shows nothing. Only a true result leaves
                // editing and reports success.
                if (ConfigContent.SaveConfiguration())
                {
                    ExitEditMode();
                    MessageBox.Show("配置保存成功！", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // A new configuration closes the window with true. An existing one stays open
                    // in view mode.
                    if (_isNewConfig)
                    {
                        this.DialogResult = true;
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存配置失败：" + ex.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new configuration has no saved state to return to, so cancelling closes the whole
            // window. OnClosing does not ask again, because it skips new configurations.
            if (_isNewConfig)
            {
                this.DialogResult = false;
                this.Close();
            }
            else
            {
                var result = MessageBox.Show("确定要取消编辑吗？未保存的更改将丢失。", 
                    "取消编辑确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                // Only Yes drops the control's edits and restores view mode. No leaves editing
                // untouched.
                if (result == MessageBoxResult.Yes)
                {
                    ConfigContent.CancelEdit();
                    ExitEditMode();
                }
            }
        }

        /// <summary>
        /// 删除按钮点击事件
        /// </summary>
        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPrinterEnabled)
            {
                MessageBox.Show("该打印机已被禁用，无法删除配置！\n请先启用打印机后再进行操作。", 
                    "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            var result = MessageBox.Show("确定要删除配置 '" + _configName + "' 吗？\n\n此操作不可撤销！", 
                "删除配置确认", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // On success the window closes with true, the same signal a newly created
                    // configuration gives its caller.
                    ConfigContent.DeleteConfiguration();
                    MessageBox.Show("配置删除成功！", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.DialogResult = true;
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("删除配置失败：" + ex.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 进入编辑模式
        /// </summary>
        private void EnterEditMode()
        {
            _isEditMode = true;
            ConfigContent.SetEditMode(true);

            // 更新按钮显示
            EditBtn.Visibility = Visibility.Collapsed;
            SaveBtn.Visibility = Visibility.Visible;
            CancelEditBtn.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 退出编辑模式
        /// </summary>
        private void ExitEditMode()
        {
            // EditBtn is shown every time, including for a new configuration, which closes right
            // after its save anyway.
            _isEditMode = false;
            ConfigContent.SetEditMode(false);

            // 更新按钮显示
            EditBtn.Visibility = Visibility.Visible;
            SaveBtn.Visibility = Visibility.Collapsed;
            CancelEditBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isEditMode)
            {
                var result = MessageBox.Show("当前正在编辑配置，确定要关闭窗口吗？未保存的更改将丢失。", 
                    "关闭确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
                _isEditMode = false; // 已确认，OnClosing 不再重复询问
            }

            this.Close();
        }

        /// <summary>
        /// 公共方法：进入编辑模式
        /// </summary>
        public void StartEditMode()
        {
            // This applies the same guard as EditBtn_Click, so a caller can open the window
            // straight into editing without going around the disabled-printer rule.
            if (!_isPrinterEnabled)
            {
                MessageBox.Show("该打印机已被禁用，无法编辑配置！\n请先启用打印机后再进行操作。", 
                    "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            EnterEditMode();
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // New configurations close without this prompt even in edit mode. CloseBtn_Click
            // clears _isEditMode after its own prompt, so the user is asked only once. Setting
            // e.Cancel keeps the window open.
            if (_isEditMode && !_isNewConfig)
            {
                var result = MessageBox.Show("当前正在编辑配置，确定要关闭窗口吗？未保存的更改将丢失。", 
                    "关闭确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            base.OnClosing(e);
        }
    }
}
