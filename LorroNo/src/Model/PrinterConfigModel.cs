/*
 * Represents a stored printer setting. It records which printer is used, the paper size and tray,
 * color, duplex and resolution choices, and the name of an optional driver preset file. It also
 * carries a sort position and creation and update times. The on/off fields are plain ints here.
 */
namespace LorroNo.Model
{
    /// <summary>
    /// 打印配置（PrinterConfig 表的一行）
    /// </summary>
    public class PrinterConfigModel
    {
        public int ID { get; set; }
        //配置名称（Printer_N）
        public string PrinterSettingName { get; set; }
        public string PrinterSettingDisplayName { get; set; }
        public string PrinterName { get; set; }
        public int Enable { get; set; }
        public int PrintType { get; set; }
        public int PaperPosition { get; set; }
        public int SupportsColor { get; set; }
        public string PaperSize { get; set; }
        public int CanDuplex { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public int ResolutionKind { get; set; }
        public string PaperSource { get; set; }
        public string DevModeFileName { get; set; }
        public int SortOrder { get; set; }
        public int ColorOverridePreset { get; set; }
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }
    }
}
