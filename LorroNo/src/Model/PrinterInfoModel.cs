/*
 * Represents a printer's stored row, with its name, enabled flag, status, sort position,
 * description and timestamps. CanMoveUp and CanMoveDown exist only for the list's reorder arrows.
 */
using System;

namespace LorroNo.Model
{
    /// <summary>
    /// 打印机基础信息（PrinterInfo 表的一行）
    /// </summary>
    public class PrinterInfoModel
    {
        public string PrinterName { get; set; }
        public bool Enable { get; set; }
        public int PrinterStatus { get; set; }
        public int SortOrder { get; set; }
        public string Description { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime UpdatedTime { get; set; }
        //界面排序箭头是否可用（不入库）
        public bool CanMoveUp { get; set; }
        public bool CanMoveDown { get; set; }
    }
}
