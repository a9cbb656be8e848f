/*
 * Plain data models for cloud print jobs, read from and written to JSON. A Message names a task,
 * an order and a target printer, and carries a list of PrintFile entries, each with its own
 * copies, page range, duplex, colour and paper settings. PrinterInfo reports one printer's
 * capabilities and live status. PrintFileNum, FileInfo and PrintSucceed record downloaded files,
 * earlier file use and print outcomes.
 */
using System.Collections.Generic;

namespace LorroNo.Pages
{
    //所有消息模型基类
    public class Message
    {
        //打印任务id
        public string TaskId { get; set; }
        //订单id
        public string OrderId { get; set; }
        //打印机名
        public string PrinterName { get; set; }
        //打印机序号（当打印机名重复是，序号区分打印机）
        public string PrinterIndex { get; set; }
        //文件列表 + 打印参数（份数，纸张大小，单双面，颜色）
        public List<PrintFile> List { get; set; }

        /// <summary>
        /// 类型：1-PC自助，2-Mobile自助
        /// </summary>
        public int yunprint_type { get; set; }
    }

    //下载文件返回
    public class PrintFile
    {
        public string PrinterIndex { get; set; }
        /// <summary>
        /// Unlike is_color this flag is an int, so its allowed values are not fixed by this class.
        /// </summary>
        public int is_double { get; set; }
        public bool is_color { get; set; }
        public string PaperSizeKind { get; set; }
        public string FileUrl { get; set; }
        //打印份数
        public short sum { get; set; }
        //打印开始页
        public int? from { get; set; }
        //打印结束页
        public int? to { get; set; }
        public int FileId { get; set; }
        public string fileName { get; set; }
        /// <summary>
        /// Nested object whose only field is a name; the property shares its type's name.
        /// </summary>
        public paperprice paperprice { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from zero.
        /// </summary>
        public int? banshuid { get; set; }
    }

    //所有已下载文件信息
    public class PrintFileNum
    {
        //每次使用文件可能不同，张数
        public int num { get; set; }
        //文件id
        public int FileId { get; set; }
        public string PreViewUrl { get; set; }
    }

    /// <summary>
    /// PrinterIndex tells apart printers that share a name, so both fields together identify one
    /// printer.
    /// </summary>
    public class PrinterInfo
    {
        //打印机序号（当打印机名重复是，序号区分打印机）
        public string PrinterIndex { get; set; }
        //打印机默认纸张大小
        public string PaperSize { get; set; }
        //打印机名
        public string PrinterName { get; set; }
        //支持的颜色 1:黑白 2:彩色
        public int SupportsColor { get; set; }

        //支持双面打印
        public bool CanDuplex { get; set; }
        //纸张类型
        [Newtonsoft.Json.JsonProperty("PaperType")]
        public int PrintType { get; set; }
        //是否支持预下载（true 建议客户端预下载文件再打印，false客户端调驱动直接下载打印，流下载打印）
        public bool SupportsImagePreDownload { get; set; }
        /// <summary>
        /// 打印状态(0为正常，1为不在线，2为暂停，3为缺纸，4为卡纸，5为弹出)
        /// </summary>
        public int PrinterStatus { get; set; }
        /// <summary>
        /// Text form next to the numeric PrinterStatus; this class does not convert between them.
        /// </summary>
        public string PrinterStatusStr { get; set; }

        public string PaperSource { get; set; }
    }

    public class paperprice
    {
        public string name { get; set; }
    }

    public class PrintSucceed
    {
        /// <summary>
        /// Public fields rather than properties; Newtonsoft.Json, used in this file, serializes
        /// both by default.
        /// </summary>
        public string TaskId;
        public string PrinterName;
        public int Status;
    }

    //上次使用文件信息
    public class FileInfo
    {
        public int num { get; set; }
        public string localPath { get; set; }
        /// <summary>
        /// A field, unlike the other two members, so bindings that only read properties will not
        /// see it.
        /// </summary>
        public System.DateTime addTime;
    }

    public class ShopAccountInfo
    {
        public int clientID { get; set; }
        public int i { get; set; }
        public string apiURL { get; set; }
        public string applogo { get; set; }
        public string appname { get; set; }
        /// <summary>
        /// Nullable, so "not sent" stays distinct from false.
        /// </summary>
        public bool? mobileReceiver { get; set; }
    }
}
