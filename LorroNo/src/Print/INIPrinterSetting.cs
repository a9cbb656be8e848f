/*
 * Holds one printer configuration entry, keyed by PrinterSettingName, and converts it to and from
 * PrinterConfigModel. FromDatabaseModel builds an entry from a stored row, and ToConfigModel
 * produces a row from an entry. The database keeps flags as integers, which become bools here.
 * Save passes the whole entry to a new PrinterConfigService. Both mappings leave out index.
 */
using LorroNo.PrintHelper;

namespace LorroNo.Print
{
    public class INIPrinterSetting
    {
        private string _printerSettingDisplayName;
       
        /// <summary>
        /// 设备同步更新的序号
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 配置名称,设备ID（例如 Printer_1）
        /// </summary>
        public string PrinterSettingName { get; set; }

        public virtual string PrinterSettingDisplayName
        {
            get { return _printerSettingDisplayName; }
            set { _printerSettingDisplayName = value; }
        }

        /// <summary>
        /// Sets defaults of enabled, PrintType 0 and SupportsColor 2. The other fields keep their
        /// type defaults (null strings, zeros, CanDuplex false), while ColorOverridePreset is
        /// already true from its initializer.
        /// </summary>
        public INIPrinterSetting(string printerSettingName)
        {
            PrinterSettingName = printerSettingName;
            _enable = true;
            _printType = 0;
            _supportsColor = 2;
        }

        /// <summary>
        /// 从数据库 Model 转换为内存中的配置项
        /// </summary>
        public static INIPrinterSetting FromDatabaseModel(LorroNo.Model.PrinterConfigModel dbConfig)
        {
            // Going through the constructor runs its defaults first, and every mapped field below
            // then overwrites them.
            var iniSetting = new INIPrinterSetting(dbConfig.PrinterSettingName);
            iniSetting._printerSettingDisplayName = dbConfig.PrinterSettingDisplayName;
            iniSetting._printerName = dbConfig.PrinterName;
            // Only exactly 1 maps to true. Zero, negative numbers, 2 or any other value all give
            // false, and the same holds for the other flags.
            iniSetting._enable = dbConfig.Enable == 1;
            iniSetting._printType = dbConfig.PrintType;
            iniSetting._paperPosition = dbConfig.PaperPosition;
            iniSetting._supportsColor = dbConfig.SupportsColor;
            iniSetting._paperSize = dbConfig.PaperSize;
            iniSetting._canDuplex = dbConfig.CanDuplex == 1;
            iniSetting._resolutionX = dbConfig.ResolutionX;
            iniSetting._resolutionY = dbConfig.ResolutionY;
            iniSetting._resolutionKind = dbConfig.ResolutionKind;
            iniSetting._paperSource = dbConfig.PaperSource;
            iniSetting._devModeFileName = dbConfig.DevModeFileName;
            iniSetting._sortOrder = dbConfig.SortOrder;
            // A stored 0 here replaces the true default from the field initializer.
            iniSetting._colorOverridePreset = dbConfig.ColorOverridePreset == 1;
            return iniSetting;
        }


        /// <summary>
        /// 本地打印机名称
        /// </summary>
        private string _printerName;
        /// <summary>
        /// 是否激活
        /// </summary>
        private bool _enable;
        /// <summary>
        /// 打印类型
        /// </summary>
        private int _printType;
        private int _paperPosition;
        private int _supportsColor;
        private string _paperSize;
        private bool _canDuplex;
        private int _resolutionX;
        private int _resolutionY;
        private int _resolutionKind;
        private string _paperSource;
        private string _devModeFileName;
        private int _sortOrder;
        /// <summary>
        /// This initializer runs before the constructor body, which leaves it untouched, so a newly
        /// created entry defaults to allowing the override.
        /// </summary>
        private bool _colorOverridePreset = true; // 是否允许平台在提交订单时覆盖本参数

        #region 属性访问器
        public virtual string PrinterName { get { return _printerName; } set { _printerName = value; } }
        public virtual bool Enable { get { return _enable; } set { _enable = value; } }
        public virtual int PrintType { get { return _printType; } set { _printType = value; } }
        public virtual int PaperPosition { get { return _paperPosition; } set { _paperPosition = value; } }
        public virtual int SupportsColor { get { return _supportsColor; } set { _supportsColor = value; } }
        public virtual string PaperSize { get { return _paperSize; } set { _paperSize = value; } }
        public virtual bool CanDuplex { get { return _canDuplex; } set { _canDuplex = value; } }
        public virtual int ResolutionX { get { return _resolutionX; } set { _resolutionX = value; } }
        public virtual int ResolutionY { get { return _resolutionY; } set { _resolutionY = value; } }
        public virtual int ResolutionKind { get { return _resolutionKind; } set { _resolutionKind = value; } }
        public virtual string PaperSource { get { return _paperSource; } set { _paperSource = value; } }
        public virtual string DevModeFileName { get { return _devModeFileName; } set { _devModeFileName = value; } }
        public virtual int SortOrder { get { return _sortOrder; } set { _sortOrder = value; } }
        public virtual bool ColorOverridePreset { get { return _colorOverridePreset; } set { _colorOverridePreset = value; } }
        #endregion

        public virtual void Delete()
        {
        }

        /// <summary>
        /// A fresh service is created on every call, and the whole entry, including its key, goes
        /// to SavePrinterSetting.
        /// </summary>
        public virtual void Save()
        {
            var service = new LorroNo.Services.PrinterConfigService();
            service.SavePrinterSetting(this);
        }

        public LorroNo.Model.PrinterConfigModel ToConfigModel()
        {
            // This is the inverse of FromDatabaseModel. The bools are written as 1 or 0, so a
            // round trip keeps every mapped field.
            return new LorroNo.Model.PrinterConfigModel
            {
                PrinterSettingName = this.PrinterSettingName,
                PrinterSettingDisplayName = this.PrinterSettingDisplayName,
                PrinterName = this.PrinterName,
                Enable = this.Enable ? 1 : 0,
                PrintType = this.PrintType,
                PaperPosition = this.PaperPosition,
                SupportsColor = this.SupportsColor,
                PaperSize = this.PaperSize,
                CanDuplex = this.CanDuplex ? 1 : 0,
                ResolutionX = this.ResolutionX,
                ResolutionY = this.ResolutionY,
                ResolutionKind = this.ResolutionKind,
                PaperSource = this.PaperSource,
                DevModeFileName = this.DevModeFileName,
                SortOrder = this.SortOrder,
                ColorOverridePreset = this.ColorOverridePreset ? 1 : 0
            };
        }
    }
}
