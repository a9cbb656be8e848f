namespace LorroNo.Model
{
    /// <summary>
    /// 打印配置的纸张余量（PaperInfo 表的一行）
    /// </summary>
    public class PaperInfoModel
    {
        //打印配置名（Printer_N）
        public string PrinterIndex { get; set; }
        //剩余纸张数
        public int Count { get; set; }
    }
}
