/*
 * Edits one printer setting for a chosen printer. SetPrinterName must run first to fill the paper
 * size, tray and resolution lists. LoadConfiguration or CreateNewConfiguration then fills the
 * controls and view model from a setting, and SaveConfiguration writes them back through
 * PrinterConfigService and stores the remaining-paper count through PaperInfoRepository.
 * SetEditMode switches the controls between read-only and editable. The preset button opens the
 * printer driver's own properties dialog over a DEVMODE and saves the result as a file whose name
 * the setting keeps.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LorroNo.Pages;
using LorroNo.Print;
using LorroNo.Repo;
using LorroNo.Services;

namespace LorroNo.Content
{
    /// <summary>
    /// 一个打印配置的查看与编辑（纸张、纸盒、颜色、双面、分辨率、打印预设、剩余纸张）
    /// </summary>
    public partial class PrinterItemsControl : UserControl
    {
        /// <summary>
        /// These are the Win32 DocumentProperties mode flags. DM_IN_BUFFER merges the passed
        /// DEVMODE, DM_IN_PROMPT shows the dialog, and DM_OUT_BUFFER writes the result back. IDOK
        /// is the return value when the user confirms.
        /// </summary>
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_PROMPT = 4;
        private const int DM_IN_BUFFER = 8;
        private const int IDOK = 1;

        /// <summary>
        /// Covers the standard resolution kinds. Custom resolutions are not looked up here but
        /// shown as "XxY".
        /// </summary>
        private static readonly Dictionary<PrinterResolutionKind, string> ResolutionNames = new Dictionary<PrinterResolutionKind, string>
        {
            { PrinterResolutionKind.High, "高" },
            { PrinterResolutionKind.Medium, "中" },
            { PrinterResolutionKind.Low, "低" },
            { PrinterResolutionKind.Draft, "草稿品质" }
        };

        /// <summary>
        /// Holds the selections that the XAML binds to. Paper, tray and resolution choices are read
        /// from it when saving.
        /// </summary>
        private readonly PrinterInfoViewModel _viewModel = new PrinterInfoViewModel();
        private readonly PrinterConfigService _configService = new PrinterConfigService();
        private string _printerName;
        /// <summary>
        /// The setting being shown. It stays null until LoadConfiguration or CreateNewConfiguration
        /// runs, and the save, cancel and delete methods all depend on it.
        /// </summary>
        private INIPrinterSetting _setting;

        public PrinterItemsControl()
        {
            InitializeComponent();
            DataContext = _viewModel;
            SetEditMode(false);
        }

        /// <summary>设置配置所属的打印机，并列出它的纸张、纸盒和分辨率</summary>
        public void SetPrinterName(string printerName)
        {
            _printerName = printerName;
            _viewModel.PrinterName = printerName;
            // The combo boxes get list copies of the view model's paper collections, so
            // ShowSetting can search their Items by name.
            PaperSizeCombo.ItemsSource = _viewModel.PaperSizes.Cast<PaperSize>().ToList();
            PaperSourceCombo.ItemsSource = _viewModel.PaperSources.Cast<PaperSource>().ToList();
            // This first entry is a Custom kind at 0x0, so a stored setting with Custom and 0,0
            // selects "printer default" in ShowSetting.
            var resolutions = new List<KeyValuePair<string, PrinterResolution>>
            {
                new KeyValuePair<string, PrinterResolution>("打印机默认", new PrinterResolution { Kind = PrinterResolutionKind.Custom, X = 0, Y = 0 })
            };
            foreach (PrinterResolution resolution in new PrinterSettings { PrinterName = printerName }.PrinterResolutions)
            {
                // For example, a custom 600 by 600 entry is listed as "600x600".
                string name = resolution.Kind == PrinterResolutionKind.Custom ? resolution.X + "x" + resolution.Y : ResolutionNames[resolution.Kind];
                resolutions.Add(new KeyValuePair<string, PrinterResolution>(name, resolution));
            }
            ResolutionCombo.ItemsSource = resolutions;
            _viewModel.NotifyChange();
        }

        /// <summary>加载已有配置</summary>
        public void LoadConfiguration(string settingName)
        {
            _setting = _configService.GetPrinterSetting(settingName);
            if (_setting == null)
            {
                throw new InvalidOperationException("找不到打印配置：" + settingName);
            }
            ShowSetting();
        }

        /// <summary>以默认参数新建配置，编号取下一个未用的 Printer_N</summary>
        public void CreateNewConfiguration()
        {
            // Finds the highest existing number and adds one. For example, Printer_1, Printer_3
            // and Printer_abc count as 1, 3 and 0, giving Printer_4. With no settings the result
            // is Printer_1, and gaps are never reused.
            int next = _configService.GetAllPrinterSettings()
                .Select(s => s.PrinterSettingName ?? string.Empty)
                .Where(name => name.StartsWith("Printer_", StringComparison.Ordinal))
                .Select(name => int.TryParse(name.Substring("Printer_".Length), out int number) ? number : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            // Only the printer name is filled in. All other fields keep the setting's defaults.
            _setting = new INIPrinterSetting("Printer_" + next) { PrinterName = _printerName };
            ShowSetting();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with a warning. SaveConfiguration
        /// depends on the integer check for its int.Parse call.
        /// </summary>
        public bool ValidateConfiguration()
        {
            if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
            {
                MessageBox.Show("请填写配置名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrEmpty(_viewModel.PaperSizeName))
            {
                MessageBox.Show("请选择纸张尺寸", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!int.TryParse(PaperCountBox.Text.Trim(), out _))
            {
                MessageBox.Show("剩余纸张请填写整数", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        public bool SaveConfiguration()
        {
            _setting.PrinterName = _printerName;
            _setting.PrinterSettingDisplayName = DisplayNameBox.Text.Trim();
            _setting.Enable = _viewModel.IsShare;
            _setting.PrintType = _viewModel.PaperType;
            _setting.PaperSize = _viewModel.PaperSizeName;
            // When no tray is selected an empty string is stored, not a tray name.
            _setting.PaperSource = _viewModel.PaperSource == null ? string.Empty : _viewModel.PaperSourceName;
            _setting.SupportsColor = _viewModel.SupportsColor;
            _setting.CanDuplex = _viewModel.CanDuplex;
            _setting.PaperPosition = _viewModel.PaperPosition;
            _setting.ResolutionKind = _viewModel.ResolutionKind;
            _setting.ResolutionX = _viewModel.ResolutionX;
            _setting.ResolutionY = _viewModel.ResolutionY;
            _setting.ColorOverridePreset = ColorOverrideCheck.IsChecked == true;
            // A cleared preset is stored as an empty string, not null.
            _setting.DevModeFileName = _viewModel.DevModeFileName ?? string.Empty;
            // When saving fails, the paper count is left unchanged and false is returned.
            if (!_configService.SavePrinterSetting(_setting))
            {
                MessageBox.Show("保存打印配置失败，请查看日志", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // int.Parse throws a FormatException unless ValidateConfiguration has already accepted
            // the text.
            new PaperInfoRepository().UpdatePrintIndexPaperCount(_setting.PrinterSettingName, int.Parse(PaperCountBox.Text.Trim()));
            App.Logger.Info("已保存打印配置：" + _setting.PrinterSettingName + "（" + _setting.PrinterSettingDisplayName + "）");
            return true;
        }

        /// <summary>放弃修改，重新读取已保存的配置（尚未保存的新配置恢复默认值）</summary>
        public void CancelEdit()
        {
            // A setting that the service cannot find was never saved, so the form is reset to a
            // fresh setting with the next free number.
            if (_configService.GetPrinterSetting(_setting.PrinterSettingName) == null)
            {
                CreateNewConfiguration();
                return;
            }
            LoadConfiguration(_setting.PrinterSettingName);
        }

        public void DeleteConfiguration()
        {
            // Removal goes through INI.RemoveSetting directly rather than through _configService.
            INI.RemoveSetting(_setting.PrinterSettingName);
            App.Logger.Info("已删除打印配置：" + _setting.PrinterSettingName);
        }

        /// <summary>切换查看 / 编辑</summary>
        public void SetEditMode(bool isEdit)
        {
            // DisplayMode and AddMode always hold opposite visibilities, which the XAML uses to
            // show the view layout or the edit layout.
            _viewModel.DisplayMode = isEdit ? Visibility.Collapsed : Visibility.Visible;
            _viewModel.AddMode = isEdit ? Visibility.Visible : Visibility.Collapsed;
            DisplayNameBox.IsReadOnly = !isEdit;
            PaperCountBox.IsReadOnly = !isEdit;
            DuplexCheck.IsEnabled = isEdit;
            ColorOverrideCheck.IsEnabled = isEdit;
            PresetButton.IsEnabled = isEdit;
            ClearPresetButton.IsEnabled = isEdit;
            _viewModel.NotifyChange();
        }

        private void ShowSetting()
        {
            ConfigNameText.Text = _setting.PrinterSettingName;
            DisplayNameBox.Text = _setting.PrinterSettingDisplayName;
            ColorOverrideCheck.IsChecked = _setting.ColorOverridePreset;
            // The count shown comes from the paper table, keyed by the setting name, not from the
            // setting itself.
            PaperCountBox.Text = new PaperInfoRepository().GetPaperInfo(_setting.PrinterSettingName).Count.ToString();
            _viewModel.IsShare = _setting.Enable;
            _viewModel.PaperType = _setting.PrintType;
            _viewModel.SupportsColor = _setting.SupportsColor;
            _viewModel.CanDuplex = _setting.CanDuplex;
            _viewModel.PaperPosition = _setting.PaperPosition;
            _viewModel.ResolutionKind = _setting.ResolutionKind;
            _viewModel.ResolutionX = _setting.ResolutionX;
            _viewModel.ResolutionY = _setting.ResolutionY;
            // An empty stored name becomes null, which the preset button and SaveConfiguration
            // treat as having no preset.
            _viewModel.DevModeFileName = string.IsNullOrEmpty(_setting.DevModeFileName) ? null : _setting.DevModeFileName;
            // 新建配置没有纸张/纸盒时保留打印机的默认值
            PaperSize paperSize = PaperSizeCombo.Items.Cast<PaperSize>().FirstOrDefault(p => p.PaperName == _setting.PaperSize);
            if (paperSize != null)
            {
                _viewModel.PaperSize = paperSize;
            }
            PaperSource paperSource = PaperSourceCombo.Items.Cast<PaperSource>().FirstOrDefault(p => p.SourceName == _setting.PaperSource);
            if (paperSource != null)
            {
                _viewModel.PaperSource = paperSource;
            }
            // The kind must match, and for Custom the X and Y values must match too. A stored
            // Custom 0x0 selects "printer default", while a stored High selects the High entry
            // whatever its X and Y. Changing the selection raises
            // ResolutionCombo_SelectionChanged, which copies the entry's values back into the view
            // model.
            ResolutionCombo.SelectedItem = ResolutionCombo.Items.Cast<KeyValuePair<string, PrinterResolution>>()
                .FirstOrDefault(r => (int)r.Value.Kind == _setting.ResolutionKind
                    && (r.Value.Kind != PrinterResolutionKind.Custom || (r.Value.X == _setting.ResolutionX && r.Value.Y == _setting.ResolutionY)));
            _viewModel.NotifyChange();
        }

        private void ResolutionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection fails this pattern, so the view model keeps its previous
            // resolution.
            if (ResolutionCombo.SelectedItem is KeyValuePair<string, PrinterResolution> selected)
            {
                _viewModel.ResolutionKind = (int)selected.Value.Kind;
                _viewModel.ResolutionX = selected.Value.X;
                _viewModel.ResolutionY = selected.Value.Y;
                _viewModel.NotifyChange();
            }
        }

        /// <summary>打开打印机驱动自己的首选项对话框，确定后把结果（DevMode）存为这个配置的打印预设</summary>
        private void PresetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog starts from the printer's defaults, or from the saved preset when
                // there is one, so earlier choices reappear.
                var settings = new PrinterSettings { PrinterName = _printerName };
                if (!string.IsNullOrEmpty(_viewModel.DevModeFileName))
                {
                    settings.SetDevModeData(HdevmodeHelper.GetDevmodeFromFile(_viewModel.DevModeFileName));
                }
                // The locked pointer is passed as both the input and output buffer, so the dialog
                // edits the DEVMODE in place.
                IntPtr hDevMode = settings.GetHdevmode();
                IntPtr pDevMode = NativeMethods.GlobalLock(hDevMode);
                // Uses the window hosting this control as the dialog's owner.
                IntPtr owner = new WindowInteropHelper(Window.GetWindow(this)).Handle;
                int result = NativeMethods.DocumentProperties(owner, IntPtr.Zero, _printerName, pDevMode, pDevMode, DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER);
                NativeMethods.GlobalUnlock(hDevMode);
                // When the user cancels, the existing preset is left as it was.
                if (result != IDOK)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(hDevMode);
                    return;
                }
                // 读入对话框修改后的 DevMode（同时释放 hDevMode），再保存成预设文件
                settings.SetDevModeData(hDevMode);
                // Only the view model gets the new file name. It is written to the setting when
                // SaveConfiguration runs.
                _viewModel.DevModeFileName = HdevmodeHelper.SaveDevmodeToFile(settings.GetDevModeData());
                _viewModel.NotifyChange();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown to the user, and are not rethrown.
                App.Logger.Error("设置打印预设失败", ex);
                MessageBox.Show("设置打印预设失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the view model changes here. The stored setting loses its preset only on the
            // next save.
            _viewModel.DevModeFileName = null;
            _viewModel.NotifyChange();
        }
    }
}
