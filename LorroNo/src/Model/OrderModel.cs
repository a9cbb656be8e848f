/*
 * Represents one file of an order as stored in the "Order" table. It holds the task and order ids,
 * the file's name and URL, the printer setting and printer used, the copy, color and duplex
 * values, the page count and the progress status.
 */
namespace LorroNo.Model
{
    /// <summary>
    /// 订单文件（"Order" 表的一行，一个订单的每个文件一行）
    /// </summary>
    public class OrderModel
    {
        //打印任务id
        public string TaskId { get; set; }
        //订单id
        public string OrderId { get; set; }
        public int FileId { get; set; }
        //打印作业的文档名
        public string FileName { get; set; }
        public string FileUrl { get; set; }
        //打印配置名（Printer_N）
        public string PrinterIndex { get; set; }
        public string PrinterName { get; set; }
        public string PaperSizeKind { get; set; }
        public int Copies { get; set; }
        public int Color { get; set; }
        public int Duplex { get; set; }
        //状态：-1 已接收，16 打印中，4096 已完成，2 失败
        public int Status { get; set; }
        public int PageNum { get; set; }
        public string CreateTime { get; set; }
    }
}
