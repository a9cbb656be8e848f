/*
 * Shows the printers installed on this machine, lets the user enable, disable and reorder them,
 * and manages each printer's print configurations. LoadPrinters syncs the repository with the
 * local printers on a worker task, sorts the result and hands it to the UI thread. There, setting
 * the selection triggers SelectionChanged, which queries status and loads that printer's
 * configurations into code-built rows. The view model holding the selected name and status is
 * shared by the list, the five-second status timer and the config dialogs, and bindings only
 * refresh when NotifyChange is called. Reordering printers or configurations renumbers the whole
 * list from 1 and then redraws it.
 */
using LorroNo.Print;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LorroNo.Model;
using LorroNo.Repo;
using LorroNo.Services;
using LorroNo.Windows;
using System.Threading.Tasks;
using System.Printing;
using System.Management;
using FirstFloor.ModernUI.Presentation;
using System.Windows.Threading;
namespace LorroNo.Pages
{
    /// <summary>
    /// PrinterList.xaml 的交互逻辑
    /// </summary>
    public partial class PrinterList : UserControl
    {
        /// <summary>
        /// Written from worker tasks and the UI thread alike; its plain auto-properties raise
        /// nothing on their own, so every writer must call NotifyChange before bindings show the
        /// new values.
        /// </summary>
        private ViewModel _viewModel = new ViewModel();
        private PrinterConfigService _configService;
        /// <summary>
        /// In-memory rows for the selected printer, in display order. CreateConfigItemUI reads each
        /// row's index here to enable the arrows, and MoveConfig reorders this list and writes the
        /// positions back.
        /// </summary>
        private List<ConfigItem> _currentConfigs = new List<ConfigItem>();
        private PrinterInfoRepository _printerInfoRepo;
        /// <summary>
        /// Started on creation and on each Loaded, stopped on Unloaded, so the page only polls
        /// while it is in the visual tree.
        /// </summary>
        private DispatcherTimer _statusUpdateTimer;

        public PrinterList()
        {
            InitializeComponent();
            _configService = new PrinterConfigService();
            _printerInfoRepo = new PrinterInfoRepository();
            (Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow).PrinterListUserControl = this;
            // 初始化并加载打印机
            LoadPrinters();
            // The UI part of LoadPrinters is queued with BeginInvoke from a worker, so it runs
            // after this constructor returns and its NotifyChange reaches the bindings set here.
            this.DataContext = _viewModel;

            // 初始化状态更新定时器
            InitializeStatusUpdateTimer();
            this.Unloaded += (s, e) =>
            {
                _statusUpdateTimer?.Stop();
            };
            this.Loaded += (s, e) =>
            {
                _statusUpdateTimer?.Start();
            };
        }

        private void InitializeStatusUpdateTimer()
        {
            _statusUpdateTimer = new DispatcherTimer();
            // Each tick issues at most one status query, for whichever printer is selected at that
            // moment.
            _statusUpdateTimer.Interval = TimeSpan.FromSeconds(5);
            _statusUpdateTimer.Tick += StatusUpdateTimer_Tick;
            _statusUpdateTimer.Start();
        }

        //更新打印机状态
        private void StatusUpdateTimer_Tick(object sender, EventArgs e)
        {
            // 只更新当前选中打印机的状态
            string printerName = _viewModel.PrinterName;
            // With nothing selected no query is made.
            if (!string.IsNullOrEmpty(printerName))
            {
                // The status query runs on a pool thread so a slow printer cannot freeze the UI;
                // only the dispatcher block below touches controls.
                Task.Run(() =>
                {
                    try
                    {
                        var newStatus = PrinterMonitor.GetPrinterStatus(printerName);
                        // The UI is only touched when the status text actually differs from the
                        // value shown now.
                        if (newStatus != _viewModel.PrinterStatus)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // printerName was captured before the query. If the user picked
                                // printer B while printer A was being queried, A's status is
                                // dropped instead of being shown under B.
                                if (_viewModel.PrinterName != printerName)
                                {
                                    return; // 查询期间已切换到别的打印机
                                }
                                _viewModel.PrinterStatus = newStatus;
                                _viewModel.NotifyChange();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged; the next tick tries again.
                        App.Logger.Error("更新打印机状态失败: " + ex.Message);
                    }
                });
            }
        }

        #region 打印机管理

        /// <summary>
        /// preservePrinterName is the printer to keep selected after the reload. A null name, or
        /// one no longer in the list, falls back to the first entry.
        /// </summary>
        private void LoadPrinters(string preservePrinterName = null)
        {
            // 异步加载打印机列表，避免阻塞UI
            Task.Run(() =>
            {
                try
                {
                    // 1. 获取本地打印机列表
                    var localPrinters = LocalPrinter.GetLocalPrinters();
                    // An empty local list returns before the repository or the UI are touched, so
                    // the list box keeps whatever it showed before.
                    if (localPrinters == null || localPrinters.Count == 0) return;

                    // 2. 初始化/更新数据库中的打印机记录
                    _printerInfoRepo.InitializePrinters(localPrinters);

                    // 3. 从数据库获取打印机列表（按排序顺序）
                    var printerInfos = _printerInfoRepo.GetList()
                        .Where(p => localPrinters.Contains(p.PrinterName))
                        .OrderBy(p => p.SortOrder)  // 按排序字段排序
                        .ThenBy(p => p.PrinterName)  // 排序相同时按名称排序
                        .ToList();

                    // 设置移动箭头显示状态
                    for (int i = 0; i < printerInfos.Count; i++)
                    {
                        // Only enabled printers get arrows. With three enabled printers, index 0
                        // gets down only, index 1 gets both and index 2 gets up only; a disabled
                        // printer gets neither.
                        printerInfos[i].CanMoveUp = printerInfos[i].Enable && i > 0;
                        printerInfos[i].CanMoveDown = printerInfos[i].Enable && i < printerInfos.Count - 1;
                    }

                    // 获取当前选中的打印机
                    var selectedPrinter = printerInfos.FirstOrDefault(p => p.PrinterName == preservePrinterName)
                                         ?? printerInfos.FirstOrDefault();
                    // 如果有打印机，设置选中的打印机并加载其配置
                    if (selectedPrinter!=null)
                    {
                        // These view-model writes and the status query happen on the worker,
                        // before the UI block is queued.
                        _viewModel.PrinterName = selectedPrinter.PrinterName;
                        // 读取打印机状态
                        _viewModel.PrinterStatus = PrinterMonitor.GetPrinterStatus(_viewModel.PrinterName);
                    }

                    // BeginInvoke queues the update, so the worker ends without waiting for the
                    // UI.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The list and its items are new objects from the repository, so the old
                        // selection never matches and the next assignment raises SelectionChanged.
                        PrinterListBox.ItemsSource = printerInfos;

                        // 设置选中项 - 必须在ItemsSource设置之后
                        PrinterListBox.SelectedItem = selectedPrinter;

                        // 确保选中项被正确设置
                        if (PrinterListBox.SelectedIndex < 0 && printerInfos.Count > 0)
                        {
                            // Fallback for when assigning SelectedItem left nothing selected.
                            PrinterListBox.SelectedIndex = 0;
                        }

                        // Publishes the name and status that were written on the worker thread.
                        _viewModel.NotifyChange();

                        // 在UI线程中加载配置
                        if (selectedPrinter != null)
                        {
                            // SelectionChanged also loads configs once its own status query
                            // finishes, so one reload can build the config panel twice; both paths
                            // must stay consistent.
                            LoadPrinterConfigs(_viewModel.PrinterName);
                            // 根据打印机启用状态更新按钮
                            UpdateButtonStates(selectedPrinter.Enable);
                        }
                    }));

                  
                }
                catch (Exception ex)
                {
                    // On error the list box keeps its previous content; the message is marshalled
                    // to the UI thread.
                    App.Logger.Error("加载打印机列表失败: " + ex.Message);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("加载打印机列表失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Runs on user clicks and also when LoadPrinters assigns SelectedItem.
        /// </summary>
        private void PrinterListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PrinterListBox.SelectedItem is PrinterInfoModel selected)
            {
                // The name is updated at once, so the timer and the dialogs target the new printer
                // immediately; the status follows later from the worker.
                _viewModel.PrinterName = selected.PrinterName;

                // 根据打印机启用状态更新按钮
                UpdateButtonStates(selected.Enable);

                // 读取打印机状态
                Task.Run(() =>
                {
                    // The status is written on the worker. NotifyChange and the config load are
                    // marshalled back because they touch bindings and controls.
                    _viewModel.PrinterStatus = PrinterMonitor.GetPrinterStatus(_viewModel.PrinterName);

                    this.Dispatcher.Invoke(() =>
                    {
                        _viewModel.NotifyChange();
                        LoadPrinterConfigs(_viewModel.PrinterName);
                    });
                });

            }
            else
            {
                // 清空配置列表
                ClearConfigList();
                // With no selection, creating and clearing configurations are blocked and the
                // disabled warning is shown.
                UpdateButtonStates(false);
                _viewModel.NotifyChange();
            }
        }

        /// <summary>
        /// 根据打印机启用状态更新按钮状态
        /// </summary>
        private void UpdateButtonStates(bool isPrinterEnabled)
        {
            // Only these two buttons are set here. The per-row edit buttons get their state when
            // rows are built in CreateConfigItemUI, so callers that change Enable must also reload
            // the configs.
            NewConfigBtn.IsEnabled = isPrinterEnabled;
            ClearConfigBtn.IsEnabled = isPrinterEnabled;

            // 显示或隐藏禁用警告
            DisabledWarningText.Visibility = isPrinterEnabled ? Visibility.Collapsed : Visibility.Visible;

            _viewModel.NotifyChange();
        }

        // 排序向上交换相邻打印机的排序值
        private void PrinterMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Marks the click handled so the routed Click event does not bubble further up the
            // tree.
            e.Handled = true;
            // The button's Tag carries the printer name; without one the Tag is null and
            // MovePrinter returns.
            MovePrinter((sender as Button)?.Tag as string, -1);
        }

        // 排序向下交换相邻打印机的排序值
        private void PrinterMoveDown_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            MovePrinter((sender as Button)?.Tag as string, 1);
        }

        private void MovePrinter(string printerName, int offset)
        {
            try
            {
                // Callers pass -1 (up) or 1 (down).
                if (string.IsNullOrEmpty(printerName) || offset == 0)
                {
                    return;
                }

                // ItemsSource is the List<PrinterInfoModel> set by LoadPrinters. Before the first
                // load it is null and nothing happens.
                if (!(PrinterListBox.ItemsSource is IEnumerable<PrinterInfoModel> source))
                {
                    return;
                }

                var printers = source.ToList();
                var selected = printers.FirstOrDefault(p => p.PrinterName == printerName);
                // Example: with list [A, B, C] and C moved up, currentIndex is 2 and targetIndex
                // is 1.
                int currentIndex = selected == null ? -1 : printers.IndexOf(selected);
                int targetIndex = currentIndex + offset;

                // Moving the first entry up gives -1 and moving the last down gives Count; both
                // are ignored.
                if (currentIndex < 0 || targetIndex < 0 || targetIndex >= printers.Count)
                {
                    return;
                }

                // Continuing the example, the list becomes [A, C, B].
                printers.RemoveAt(currentIndex);
                printers.Insert(targetIndex, selected);

                // 保留未出现在ItemsSource中的打印机到当前列表末尾
                var visibleNames = new HashSet<string>(printers.Select(p => p.PrinterName));
                var normalized = new List<PrinterInfoModel>(printers);
                // Repository printers that are not in the list, such as ones not installed
                // locally, are appended in their stored order. They are numbered after every
                // visible printer, so no two printers share a value.
                normalized.AddRange(_printerInfoRepo.GetList()
                    .Where(p => !visibleNames.Contains(p.PrinterName))
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.PrinterName));

                // 先把完整列表重编号一次，避免连续上移时出现未连续或碰撞的排序值
                for (int i = 0; i < normalized.Count; i++)
                {
                    // Example: stored orders 1, 1, 2 for A, C, B become 1, 2, 3. Only C and B are
                    // written, because A already holds 1.
                    int normalizedSortOrder = i + 1;
                    // Unchanged values are skipped to avoid writes. A failed write is logged and
                    // the loop moves on to the next printer.
                    if (normalized[i].SortOrder != normalizedSortOrder
                        && !_printerInfoRepo.UpdatePrinterSortOrder(normalized[i].PrinterName, normalizedSortOrder))
                    {
                        App.Logger.Warn("更新打印机 '" + normalized[i].PrinterName + "' 排序值失败");
                    }
                }

                App.Logger.Info($"打印机排序已调整：'{selected.PrinterName}' 移动到第 {targetIndex + 1} 位");
                // The reload rebuilds the list and its arrows from the repository and keeps the
                // moved printer selected.
                LoadPrinters(selected.PrinterName);
            }
            catch (Exception ex)
            {
                App.Logger.Error("调整打印机排序失败: " + ex.Message);
                MessageBox.Show("调整打印机排序失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 只响应用户点击：绑定设置 IsChecked 时也会触发 Checked/Unchecked
        private void PrinterEnable_Click(object sender, RoutedEventArgs e)
        {
            // Inside Click, IsChecked already holds the new toggled value. The cast assumes the
            // sender is a ToggleButton.
            if (((ToggleButton)sender).IsChecked == true)
            {
                PrinterEnable_Checked(sender, e);
            }
            else
            {
                PrinterEnable_Unchecked(sender, e);
            }
        }

        private void PrinterEnable_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag must be the printer name as a string; otherwise nothing is written.
            if (sender is ToggleButton toggle && toggle.Tag is string printerName)
            {
                UpdatePrinterEnableStatus(printerName, true);
            }
        }

        private void PrinterEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton toggle && toggle.Tag is string printerName)
            {
                UpdatePrinterEnableStatus(printerName, false);
            }
        }

        private void UpdatePrinterEnableStatus(string printerName, bool enable)
        {
            // The database write runs off the UI thread; every UI follow-up is queued through the
            // dispatcher.
            Task.Run(() =>
            {
                try
                {
                    var success = _printerInfoRepo.UpdatePrinterEnable(printerName, enable);
                    if (success)
                    {
                        var action = enable ? "启用" : "禁用";
                        App.Logger.Info($"已" + action + "打印机: " + printerName);

                        // 在UI线程中更新界面
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Only the selected printer's panel needs its buttons and rows
                            // refreshed. Toggling another printer's switch only triggers the list
                            // reload below.
                            if (PrinterListBox.SelectedItem is PrinterInfoModel selectedPrinter &&
                                selectedPrinter.PrinterName == printerName)
                            {
                                // Enable is set on the live model before the refresh because
                                // UpdateButtonStates' callers and CreateConfigItemUI read Enable
                                // from the selected item.
                                selectedPrinter.Enable = enable;
                                UpdateButtonStates(enable);
                                LoadPrinterConfigs(printerName);
                            }
                            // 重新计算排序箭头（只有启用的打印机可以移动）
                            LoadPrinters(_viewModel.PrinterName);
                        }));

                        // Leaves the lambda so the failure branch below is not reached.
                        return;
                    }
                    else
                    {
                        App.Logger.Error($"更新打印机状态失败: " + printerName);
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show($"更新打印机 '{printerName}' 状态失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);

                            // Reloading from the repository makes the toggle show the stored value
                            // again after a failed write.
                            LoadPrinters(_viewModel.PrinterName);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    App.Logger.Error("更新打印机状态异常: " + ex.Message);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("操作失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Same reload on exception, so the switch reflects what is actually
                        // stored.
                        LoadPrinters(_viewModel.PrinterName);
                    }));
                }
            });
        }

        #endregion

        #region 配置管理

        private void LoadPrinterConfigs(string printerName)
        {
            // With a null or empty name the panel is left unchanged.
            if (string.IsNullOrEmpty(printerName)) return;

            try
            {
                // Cleared before the fetch. If the fetch throws, the list stays empty while the
                // panel still shows the old rows, because UpdateConfigListUI is not reached.
                _currentConfigs.Clear();

                // 获取该打印机的所有配置
                var configs = _configService.GetPrinterSettingsByPrinterName(printerName);

                // 转换为ConfigItem列表
                foreach (var config in configs)
                {
                    // Example: a setting named X with an empty display name is shown as X.
                    // CreatedTime records the load time. Negative SortOrder values are clamped to
                    // 0, and MoveConfig later renumbers them.
                    var configItem = new ConfigItem
                    {
                        ConfigName = config.PrinterSettingName,
                        DisplayName = !string.IsNullOrEmpty(config.PrinterSettingDisplayName)
                                      ? config.PrinterSettingDisplayName
                                      : config.PrinterSettingName,
                        ConfigDetails = GetConfigSummary(config),
                        CreatedTime = DateTime.Now,
                        SortOrder = Math.Max(0, config.SortOrder)
                    };

                    // Rows keep the order returned by the service.
                    _currentConfigs.Add(configItem);
                }

                // 更新UI
                UpdateConfigListUI();


                // Logged only after the UI has been rebuilt.
                App.Logger.Info($"加载打印机 '{printerName}' 的配置，共 {configs.Count} 个配置");
            }
            catch (Exception ex)
            {
                App.Logger.Error("加载配置列表失败：" + ex.Message);
                MessageBox.Show("加载配置列表失败：" + ex.Message, "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Builds the "type | paper | color | enabled" line shown under each title. Example:
        /// PrintType 1, PaperSize A4, SupportsColor 0 and Enable true give "图片打印 | A4 | 仅黑白 | 启用".
        /// Any exception yields a fixed fallback text instead of propagating.
        /// </summary>
        private string GetConfigSummary(INIPrinterSetting config)
        {
            try
            {
                // 纸张尺寸
                string paperSize = !string.IsNullOrEmpty(config.PaperSize) ? config.PaperSize : "未设置";

                //打印类型
                int printType = config.PrintType;
                string printPrefix = "";
                // A PrintType outside 0 to 3 leaves the prefix empty, so the summary starts with "
                // | ".
                if (printType == 0)
                {
                    printPrefix = "文档打印";
                }
                else if (printType == 1)
                {
                    printPrefix = "图片打印";
                }
                else if (printType == 2)
                {
                    printPrefix = "证件照打印";
                }
                else if (printType == 3)
                {
                    printPrefix = "证件扫描打印";
                }

                //支持的颜色
                string color;
                // SupportsColor 2 and any value outside 0 to 2 produce the same text.
                if (config.SupportsColor == 0)
                {
                    color = "仅黑白";
                }
                else if (config.SupportsColor == 1)
                {
                    color = "仅彩色";
                }
                else if (config.SupportsColor == 2)
                {
                    color = "黑白及彩色";
                }
                else
                {
                    color = "黑白及彩色";
                }

                //是否启用
                string status = config.Enable ? "启用" : "不启用";

                // An empty PaperSize shows as "未设置".
                return $"{printPrefix} | {paperSize} | {color} | {status}";
            }
            catch (Exception ex)
            {
                App.Logger.Error("读取配置摘要失败：" + ex.Message);
                return "配置信息读取失败";
            }
        }

        /// <summary>
        /// Rebuilds every row from _currentConfigs without touching the service, so it reflects
        /// in-memory order and SortOrder.
        /// </summary>
        private void UpdateConfigListUI()
        {
            // 清空现有配置项（保留空状态面板）
            var childrenToRemove = ConfigListPanel.Children.Cast<UIElement>()
                .Where(child => child != EmptyStatePanel).ToList();

            foreach (var child in childrenToRemove)
            {
                // EmptyStatePanel always stays a child of the panel; only its visibility changes.
                ConfigListPanel.Children.Remove(child);
            }

            if (_currentConfigs.Count == 0)
            {
                // 显示空状态
                EmptyStatePanel.Visibility = Visibility.Visible;
                ConfigCountText.Text = "(0个配置)";
            }
            else
            {
                // 隐藏空状态
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                ConfigCountText.Text = $"({_currentConfigs.Count}个配置)";

                // 添加配置项
                foreach (var config in _currentConfigs)
                {
                    // Rows are appended in list order, which is also the order that MoveConfig
                    // stores.
                    CreateConfigItemUI(config);
                }
            }
        }

        /// <summary>
        /// Builds one row for a configuration and appends it to ConfigListPanel. The row's look and
        /// its edit and arrow buttons depend on the Enable flag of the printer selected at build
        /// time.
        /// </summary>
        private void CreateConfigItemUI(ConfigItem config)
        {
            // 获取当前打印机的启用状态
            bool isPrinterEnabled = (PrinterListBox.SelectedItem as PrinterInfoModel)?.Enable ?? false;

            // 创建配置项Border容器
            Border configBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 249, 250)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 15, 20, 15),
                Margin = new Thickness(0, 0, 0, 10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1)
            };

            // 根据启用状态设置样式
            if (!isPrinterEnabled)
            {
                // A disabled printer gets a grey, semi-transparent row.
                configBorder.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
                configBorder.Opacity = 0.7;
            }

            // 主网格布局
            Grid mainGrid = new Grid();
            // The info column takes the remaining width; the button column sizes to its content.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 左侧信息区域
            StackPanel infoPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            // 标题文本
            TextBlock titleText = new TextBlock
            {
                Text = config.DisplayName,
                FontSize = 16,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(isPrinterEnabled
                    ? Color.FromRgb(51, 51, 51)
                    : Color.FromRgb(128, 128, 128)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            // 详细信息文本
            TextBlock detailsText = new TextBlock
            {
                Text = config.ConfigDetails,
                FontSize = 12,
                Foreground = new SolidColorBrush(isPrinterEnabled
                    ? Color.FromRgb(102, 102, 102)
                    : Color.FromRgb(153, 153, 153))
            };

            infoPanel.Children.Add(titleText);
            infoPanel.Children.Add(detailsText);

            // 按钮区域
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 排序箭头：只有打印机启用且位置允许时显示
            var currentIndex = _currentConfigs.IndexOf(config);
            // IndexOf uses reference equality because ConfigItem does not override Equals. For
            // three rows on an enabled printer, row 0 gets down only and row 2 gets up only.
            bool canMoveUp = isPrinterEnabled && currentIndex > 0;
            bool canMoveDown = isPrinterEnabled && currentIndex >= 0 && currentIndex < _currentConfigs.Count - 1;

            TextBlock sortLabelText = new TextBlock
            {
                Text = "排序:",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            StackPanel arrowPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };

            // FindResource throws if SortArrowButtonStyle cannot be found.
            Button upBtn = new Button
            {
                Content = "▲",
                Style = (Style)FindResource("SortArrowButtonStyle"),
                Width = 22,
                Height = 17,
                FontSize = 8,
                IsEnabled = canMoveUp,
                ToolTip = "上移"
            };
            // The handler captures the config name, not the index. MoveConfig looks the name up
            // again, and all rows are rebuilt after each move.
            upBtn.Click += (s, e) => MoveConfig(config.ConfigName, -1);

            Button downBtn = new Button
            {
                Content = "▼",
                Style = (Style)FindResource("SortArrowButtonStyle"),
                Width = 22,
                Height = 17,
                FontSize = 8,
                Margin = new Thickness(0, 1, 0, 0),
                IsEnabled = canMoveDown,
                ToolTip = "下移"
            };
            downBtn.Click += (s, e) => MoveConfig(config.ConfigName, 1);

            arrowPanel.Children.Add(upBtn);
            arrowPanel.Children.Add(downBtn);

            // 查看详情按钮
            Button viewBtn = new Button
            {
                Content = "查看详情",
                Background = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(15, 8, 15, 8),
                FontSize = 12,
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                Tag = config.ConfigName
            };
            // The view button is never disabled, so configs of disabled printers can still be
            // viewed.
            viewBtn.Click += ViewConfigBtn_Click;

            // 编辑按钮
            Button editBtn = new Button
            {
                Content = isPrinterEnabled ? "编辑" : "编辑(已禁用)",
                Background = new SolidColorBrush(isPrinterEnabled
                    ? Color.FromRgb(255, 152, 0)
                    : Color.FromRgb(204, 204, 204)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(15, 8, 15, 8),
                FontSize = 12,
                Cursor = isPrinterEnabled ? Cursors.Hand : Cursors.No,
                Tag = config.ConfigName,
                IsEnabled = isPrinterEnabled
            };
            // Disabled on disabled printers; EditConfigBtn_Click checks Enable again.
            editBtn.Click += EditConfigBtn_Click;

            buttonPanel.Children.Add(sortLabelText);
            buttonPanel.Children.Add(arrowPanel);
            buttonPanel.Children.Add(viewBtn);
            buttonPanel.Children.Add(editBtn);

            // 组装UI
            Grid.SetColumn(infoPanel, 0);
            Grid.SetColumn(buttonPanel, 1);

            mainGrid.Children.Add(infoPanel);
            mainGrid.Children.Add(buttonPanel);

            configBorder.Child = mainGrid;
            // Rows are added after EmptyStatePanel, which stays in the panel.
            ConfigListPanel.Children.Add(configBorder);
        }
        #endregion

        #region 配置项操作

        /// <summary>
        /// Opens the dialog for the selected printer in view mode and reloads the rows only when it
        /// returns true.
        /// </summary>
        private void ViewConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The Tag holds the config name set in CreateConfigItemUI.
            var configName = button.Tag as string;

            // 查看配置详情
            var detailWindow = new PrinterConfigWindow(_viewModel.PrinterName, configName, isNew: false);
            // Owns the dialog by the window that hosts this control.
            detailWindow.Owner = Window.GetWindow(this);

            var result = detailWindow.ShowDialog();
            if (result == true)
            {
                // 刷新配置列表
                LoadPrinterConfigs(_viewModel.PrinterName);
            }
        }

        /// <summary>
        /// Opens the same dialog as the view button, then switches it into edit mode once it has
        /// loaded.
        /// </summary>
        private void EditConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var configName = button.Tag as string;

            // 检查打印机是否启用
            if (!(PrinterListBox.SelectedItem is PrinterInfoModel selectedPrinter) || !selectedPrinter.Enable)
            {
                // Checked again here because the button's state was fixed when the row was built
                // and can be stale.
                MessageBox.Show("该打印机已被禁用，无法编辑配置！\n请先启用打印机后再进行操作。", "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 编辑配置
                var configWindow = new PrinterConfigWindow(_viewModel.PrinterName, configName, isNew: false);
                configWindow.Owner = Window.GetWindow(this);

                // 确保在窗口完全加载后再进入编辑模式
                configWindow.Loaded += (s, args) =>
                {
                    try
                    {
                        // Deferred until Loaded. A failure here is reported but the dialog stays
                        // open.
                        configWindow.StartEditMode();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("进入编辑模式失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

                // ShowDialog blocks until the dialog closes; only a true result reloads the rows.
                var result = configWindow.ShowDialog();
                if (result == true)
                {
                    // 刷新配置列表
                    LoadPrinterConfigs(_viewModel.PrinterName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开编辑窗口失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 清空配置

        /// <summary>
        /// Resets only the panel and the count text. _currentConfigs keeps its items until the next
        /// LoadPrinterConfigs clears it.
        /// </summary>
        private void ClearConfigList()
        {
            // 清空配置列表UI
            var childrenToRemove = ConfigListPanel.Children.Cast<UIElement>()
                .Where(child => child != EmptyStatePanel).ToList();

            foreach (var child in childrenToRemove)
            {
                ConfigListPanel.Children.Remove(child);
            }

            // 显示空状态
            EmptyStatePanel.Visibility = Visibility.Visible;
            ConfigCountText.Text = "(0个配置)";
        }

        #endregion
        private void PrinterInfoCopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Passes the selected printer name to WinApi.SetText, then confirms with a message
            // box.
            WinApi.SetText(_viewModel.PrinterName);
            MessageBox.Show("已复制到剪贴板");
        }

        //调整配置排序
        private void MoveConfig(string configName, int offset)
        {
            try
            {
                if (string.IsNullOrEmpty(configName) || offset == 0)
                {
                    return;
                }

                // The lookup is by name; an unknown name gives -1 and the method returns.
                int currentIndex = _currentConfigs.FindIndex(c => c.ConfigName == configName);
                int targetIndex = currentIndex + offset;

                if (currentIndex < 0 || targetIndex < 0 || targetIndex >= _currentConfigs.Count)
                {
                    return;
                }

                // Kept before removal so it can be reinserted at the target index.
                ConfigItem movedConfig = _currentConfigs[currentIndex];

                // 先完成内存顺序，再落库，避免上下移时把不同配置分配到相同排序值
                _currentConfigs.RemoveAt(currentIndex);
                _currentConfigs.Insert(targetIndex, movedConfig);

                // A new repository is created for each move; stored rows are fetched by config
                // name.
                var configRepo = new PrinterConfigRepository();
                for (int i = 0; i < _currentConfigs.Count; i++)
                {
                    // Example: rows a, b, c with clamped orders 0, 0, 0 and c moved up become a,
                    // c, b with orders 1, 2, 3. All three are written.
                    var desiredOrder = i + 1;
                    if (_currentConfigs[i].SortOrder != desiredOrder)
                    {
                        // A config the repository cannot find keeps its old in-memory SortOrder,
                        // so the next move will try it again.
                        var configModel = configRepo.GetConfigByName(_currentConfigs[i].ConfigName);
                        if (configModel != null)
                        {
                            configModel.SortOrder = desiredOrder;
                            configRepo.SaveOrUpdateConfig(configModel);
                            _currentConfigs[i].SortOrder = desiredOrder;
                        }
                    }
                }

                App.Logger.Info($"配置排序已调整：'{configName}' 移动到第 {targetIndex + 1} 位");
                // Redraws from memory; the service is not queried again.
                UpdateConfigListUI();
            }
            catch (Exception ex)
            {
                App.Logger.Error("调整配置排序失败: " + ex.Message);
                MessageBox.Show("调整配置排序失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Handles the new-config button: it requires a selected, enabled printer, then opens the
        /// dialog in create mode with no config name.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {     // 检查是否选择了打印机
                // An empty name means no printer is selected yet.
                if (string.IsNullOrEmpty(_viewModel.PrinterName))
                {
                    MessageBox.Show("请先选择一个打印机！", "提示",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 检查打印机是否启用
                if (!(PrinterListBox.SelectedItem is PrinterInfoModel selectedPrinter) || !selectedPrinter.Enable)
                {
                    // Guards against a stale button state for a disabled printer.
                    MessageBox.Show("该打印机已被禁用，无法新建配置！\n请先启用打印机后再进行操作。", "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 打开新建配置窗口
                var configWindow = new PrinterConfigWindow(_viewModel.PrinterName, null, isNew: true);
                // Owns the dialog by the window that hosts this control.
                configWindow.Owner = Window.GetWindow(this);

                // Only a true result reloads the rows for the current printer.
                var result = configWindow.ShowDialog();
                if (result == true)
                {
                    // 刷新配置列表
                    LoadPrinterConfigs(_viewModel.PrinterName);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("创建新配置失败：" + ex.Message, "错误",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        #region 刷新打印机按钮点击事件
        /// <summary>
        /// Public, and keeps the current selection across the reload.
        /// </summary>
        public void refresh_Click(object sender, RoutedEventArgs e)
        {
            //刷新打印机列表
            LoadPrinters(_viewModel.PrinterName);
        }

        #endregion

        #region 清空配置

        /// <summary>
        /// Deletes every configuration of the selected printer after a Yes confirmation; only
        /// enabled printers are allowed.
        /// </summary>
        private void PrinterInfoDeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            // 检查打印机是否启用
            if (!(PrinterListBox.SelectedItem is PrinterInfoModel selectedPrinter) || !selectedPrinter.Enable)
            {
                // Stops before the confirmation dialog when the selected printer is disabled or
                // nothing is selected.
                MessageBox.Show("该打印机已被禁用，无法清空配置！\n请先启用打印机后再进行操作。", "操作限制", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 确认对话框
            if (MessageBox.Show($"⚠️ 确定要清空打印机 '{_viewModel.PrinterName}' 的所有配置吗？\n\n" +
                              "此操作将删除该打印机的所有配置信息，包括：\n" +
                              "• 所有自定义配置\n" +
                              "• 打印预设\n" +
                              "• 价格设置\n\n" +
                              "⚠️ 此操作不可撤销！",
                              "清空配置确认",
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // 执行清空操作（确认的是当前这台打印机，之后切换选择不影响）
                string printerName = _viewModel.PrinterName;
                // Built and then started explicitly, so the deletions run on a pool thread.
                Task task = new Task(() =>
                {
                    try
                    {
                        // 获取该打印机的所有配置
                        var configsToDelete = _configService.GetPrinterSettingsByPrinterName(printerName);

                        // 删除每个配置
                        foreach (var config in configsToDelete)
                        {
                            // Deletion is by setting name, one call each. If one throws, the
                            // earlier ones stay deleted and control jumps to the catch.
                            _configService.DeletePrinterSetting(config.PrinterSettingName);
                        }

                        // The count comes from the list fetched before deleting.
                        App.Logger.Info($"已清空打印机 '{printerName}' 的所有配置，共删除 {configsToDelete.Count} 个配置");

                        // 使用Dispatcher在UI线程中刷新
                        this.Dispatcher.Invoke(() =>
                        {
                            //清空配置列表
                            LoadPrinterConfigs(_viewModel.PrinterName);

                            // Invoke blocks the worker until this message box is closed. The
                            // reload above uses the current selection, which may differ from the
                            // printer that was cleared.
                            MessageBox.Show($"已成功清空打印机 '{printerName}' 的所有配置！",
                                          "清空完成",
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Information);
                        });
                    }
                    catch (Exception ex)
                    {
                        // Logged from the worker; the message itself is shown on the UI thread.
                        App.Logger.Error("清空配置失败：" + ex.Message);

                        this.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show("清空配置失败：" + ex.Message, "错误",
                                          MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                });
                // Starts the deletions; the handler returns without waiting for them.
                task.Start();
            }
        }
        #endregion
        private void PrinterSettingContent_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Bound as DataContext; the timer, the list handlers and the dialogs all read PrinterName
        /// from it.
        /// </summary>
        public class ViewModel:NotifyPropertyChanged {
            //打印机名
            public string PrinterName { get; set; }
            //打印机状态
            public string PrinterStatus { get; set; }
            /// <summary>
            /// A null property name tells WPF bindings that every property changed, so both values
            /// refresh in one call.
            /// </summary>
            public void NotifyChange() => OnPropertyChanged(null);
        }

        // 临时的配置项类
        private class ConfigItem
        {
            /// <summary>
            /// Key used for button tags, for moves and for repository lookups.
            /// </summary>
            public string ConfigName { get; set; }
            public string DisplayName { get; set; }
            public string ConfigDetails { get; set; }
            /// <summary>
            /// Set to the time the row was loaded, not read from storage.
            /// </summary>
            public DateTime CreatedTime { get; set; }
            /// <summary>
            /// Mirrors the stored order, so MoveConfig can skip writes for rows already in place.
            /// </summary>
            public int SortOrder { get; set; }
        }
    }
}
