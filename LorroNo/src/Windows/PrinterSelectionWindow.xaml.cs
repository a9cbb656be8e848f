/*
 * Dialog that lists the printer names given by the caller, all ticked at the start. On OK it
 * passes every listed name to InitializePrinters, enables each ticked one and closes with
 * DialogResult true. The caller then reads SelectedPrinters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorroNo.Repo;

namespace LorroNo.Windows
{
    /// <summary>
    /// 注册成功后发现新打印机时，让用户选择启用哪些
    /// </summary>
    public partial class PrinterSelectionWindow : Window
    {
        private readonly List<string> _newPrinters;
        private readonly List<PrinterChoice> _choices;

        public PrinterSelectionWindow(List<string> newPrinters)
        {
            InitializeComponent();
            _newPrinters = newPrinters;
            // OK reads the ticks back from these objects, so pressing OK without changes enables
            // every printer.
            _choices = newPrinters.Select(name => new PrinterChoice { Name = name, IsSelected = true }).ToList();
            PrinterListBox.ItemsSource = _choices;
        }

        /// <summary>用户勾选启用的打印机</summary>
        public List<string> SelectedPrinters { get; private set; } = new List<string>();

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedPrinters = _choices.Where(c => c.IsSelected).Select(c => c.Name).ToList();
            // 所有新打印机都登记到打印机表（默认不启用），下次不再询问；勾选的打印机启用
            var printerInfoRepository = new PrinterInfoRepository();
            printerInfoRepository.InitializePrinters(_newPrinters);
            foreach (string printerName in SelectedPrinters)
            {
                printerInfoRepository.UpdatePrinterEnable(printerName, true);
            }
            // Setting DialogResult closes a window shown with ShowDialog. Closing the dialog any
            // other way leaves SelectedPrinters as its initial empty list.
            DialogResult = true;
        }

        private class PrinterChoice
        {
            public string Name { get; set; }
            public bool IsSelected { get; set; }
        }
    }
}
