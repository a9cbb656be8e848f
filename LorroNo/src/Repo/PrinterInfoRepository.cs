/*
 * Keeps one row per physical printer in the SQLite table PrinterInfo, holding an enable flag, a
 * numeric status, a sort value and a description. Constructing the repository creates the table
 * and indexes and adds the SortOrder column to older tables, and throws if that setup fails.
 * Lookups go through GetList, which reads the whole table, and filtering, ordering and name
 * matching then happen in memory. Every public method catches its errors, logs them through
 * App.Logger and returns a fallback value. InitializePrinters registers newly detected printers as
 * disabled, while the enable and sort updates reload a row by name and write the whole row back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using LorroNo.Model;

namespace LorroNo.Repo
{
    /// <summary>
    /// 打印机信息数据访问层
    /// 负责打印机基础信息的数据库操作
    /// </summary>
    public class PrinterInfoRepository : SQLiteBaseRepository<PrinterInfoModel>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public PrinterInfoRepository()
        {
            // 初始化时创建表（如果不存在）
            InitializeTable();
        }

        /// <summary>
        /// 初始化打印机信息表
        /// </summary>
        private void InitializeTable()
        {
            // Runs from the constructor on every new instance; the table and both indexes use IF
            // NOT EXISTS, so repeated construction does not fail on them.
            try
            {
                // 创建表SQL
                var createTableSql = @"
                    CREATE TABLE IF NOT EXISTS ""PrinterInfo"" (
                        ""Id"" INTEGER PRIMARY KEY AUTOINCREMENT,
                        ""PrinterName"" TEXT NOT NULL UNIQUE,
                        ""Enable"" INTEGER NOT NULL DEFAULT 1,
                        ""PrinterStatus"" INTEGER NOT NULL DEFAULT 0,
                        ""SortOrder"" INTEGER NOT NULL DEFAULT 0,
                        ""Description"" TEXT,
                        ""CreatedTime"" TEXT NOT NULL,
                        ""UpdatedTime"" TEXT NOT NULL
                    );
                    
                    CREATE INDEX IF NOT EXISTS ""idx_printerinfo_printername"" ON ""PrinterInfo"" (""PrinterName"");
                    CREATE INDEX IF NOT EXISTS ""idx_printerinfo_enable"" ON ""PrinterInfo"" (""Enable"");
                ";

                Run(createTableSql);

                // 如果已存在表，检查是否需要添加新字段
                if (!isExistField("SortOrder", "PrinterInfo"))
                {
                    try
                    {
                        // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is
                        // given, so DEFAULT 0 is required here; it also gives every existing
                        // printer SortOrder 0.
                        Run("ALTER TABLE PrinterInfo ADD COLUMN SortOrder INTEGER NOT NULL DEFAULT 0;");
                    }
                    catch (Exception ex)
                    {
                        // A failed ALTER is only logged, and construction continues.
                        App.Logger.Error($"为 PrinterInfo 添加 SortOrder 字段失败: {ex.Message}");
                    }
                }

                App.Logger.Info("PrinterInfo 表初始化成功");
            }
            catch (Exception ex)
            {
                App.Logger.Error($"PrinterInfo 表初始化失败: {ex.Message}");
                // Rethrown after logging, so a table that cannot be created makes new
                // PrinterInfoRepository() throw.
                throw;
            }
        }

        /// <summary>
        /// 获取所有打印机信息
        /// </summary>
        /// <returns>打印机信息列表</returns>
        public List<PrinterInfoModel> GetList()
        {
            try
            {
                // No WHERE or ORDER BY: the whole table comes back in SQLite's order for the
                // callers below to filter and sort.
                var sql = "SELECT * FROM PrinterInfo";
                // A null result from Get becomes an empty list, so callers never receive null.
                return Get<PrinterInfoModel>(sql)?.ToList() ?? new List<PrinterInfoModel>();
            }
            catch (Exception ex)
            {
                // A read error also yields an empty list, so callers cannot tell a failure from an
                // empty table.
                App.Logger.Error($"获取打印机信息列表失败: {ex.Message}");
                return new List<PrinterInfoModel>();
            }
        }

        /// <summary>
        /// 插入想打印机信息
        /// </summary>
        /// <param name="printerInfo"></param>
        /// <returns></returns>
        public bool Insert(PrinterInfoModel printerInfo)
        {
            try
            {
                var sql = @"INSERT INTO PrinterInfo (PrinterName, Enable, PrinterStatus, SortOrder, Description, CreatedTime, UpdatedTime) 
                           VALUES (@PrinterName, @Enable, @PrinterStatus, @SortOrder, @Description, @CreatedTime, @UpdatedTime)";
                // A PrinterName already in the table breaks the UNIQUE constraint; that exception
                // is logged and reported as false.
                return Save(printerInfo, sql) > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"插入打印机信息失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 更新打印机信息
        /// </summary>
        /// <param name="printerInfo">打印机信息</param>
        /// <returns>是否成功</returns>
        public bool UpdatePrinterInfo(PrinterInfoModel printerInfo)
        {
            try
            {
                // Rows are matched by PrinterName, not Id, and neither the name nor CreatedTime is
                // written, so a printer cannot be renamed through this method.
                var sql = @"UPDATE PrinterInfo SET Enable = @Enable, PrinterStatus = @PrinterStatus, SortOrder = @SortOrder,
                           Description = @Description, UpdatedTime = @UpdatedTime 
                           WHERE PrinterName = @PrinterName";

                // False both when no row has that name, since zero rows change, and on error.
                return Update(printerInfo, sql) > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"更新打印机信息失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 根据打印机名称获取打印机信息
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>打印机信息</returns>
        public PrinterInfoModel GetByPrinterName(string printerName)
        {
            try
            {
                // Compares names in memory with ordinal, case-sensitive string equality; null when
                // nothing matches, including when GetList failed and returned an empty list.
                return GetList().FirstOrDefault(p => p.PrinterName == printerName);
            }
            catch (Exception ex)
            {
                App.Logger.Error($"根据打印机名称获取打印机信息失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取启用的打印机列表
        /// </summary>
        /// <returns>启用的打印机列表</returns>
        public List<PrinterInfoModel> GetEnabledPrinters()
        {
            try
            {
                // Filters the full list on the Enable flag in memory.
                return GetList().Where(p => p.Enable).ToList();
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取启用的打印机列表失败: {ex.Message}");
                return new List<PrinterInfoModel>();
            }
        }

        /// <summary>
        /// 获取启用的打印机列表（按排序字段排序）
        /// </summary>
        /// <returns>启用并已排序的打印机列表</returns>
        public List<PrinterInfoModel> GetEnabledPrintersOrdered()
        {
            try
            {
                // Ascending SortOrder, ties broken by name: printers (Z, 0), (A, 1), (B, 0) come
                // out as B, Z, A.
                return GetEnabledPrinters().OrderBy(p => p.SortOrder).ThenBy(p => p.PrinterName).ToList();
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取启用的打印机（有序）失败: {ex.Message}");
                return new List<PrinterInfoModel>();
            }
        }

        /// <summary>
        /// 更新打印机启用状态
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="enable">启用状态</param>
        /// <returns>是否成功</returns>
        public bool UpdatePrinterEnable(string printerName, bool enable)
        {
            try
            {
                // Read, change one field, write back: the row is loaded by name, only Enable and
                // UpdatedTime change, and UpdatePrinterInfo rewrites the other columns with the
                // values just read.
                var printer = GetByPrinterName(printerName);
                if (printer == null)
                {
                    // A printer with no row is not created here; the method reports false.
                    return false;
                }

                printer.Enable = enable;
                printer.UpdatedTime = DateTime.Now;
                return UpdatePrinterInfo(printer);
            }
            catch (Exception ex)
            {
                App.Logger.Error($"更新打印机启用状态失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 批量初始化打印机信息（仅添加数据库中尚不存在的打印机）
        /// </summary>
        /// <param name="printerNames">打印机名称集合</param>
        /// <returns>新增的记录数</returns>
        public int InitializePrinters(List<string> printerNames)
        {
            int addedCount = 0;
            try
            {
                var existingPrinters = GetList();
                // Existing rows are indexed by name; names are unique in the table, so
                // ToDictionary meets no duplicate keys.
                var existingPrinterDict = existingPrinters.ToDictionary(p => p.PrinterName, p => p);

                foreach (var printerName in printerNames)
                {
                    // Only names missing from this snapshot are inserted, and the dictionary is
                    // not updated afterwards, so a name listed twice is tried twice and the second
                    // insert fails the UNIQUE constraint: an empty table and [P1, P1, P2] give 2.
                    if (!existingPrinterDict.ContainsKey(printerName))
                    {
                        // New printers start disabled with status 0 and SortOrder 0, so they stay
                        // out of GetEnabledPrinters until enabled.
                        var printerInfo = new PrinterInfoModel
                        {
                            PrinterName = printerName,
                            Enable = false, // 默认不启用
                            PrinterStatus = 0, // 默认正常
                            SortOrder = 0,
                            Description = $"系统检测到的打印机: {printerName}",
                            CreatedTime = DateTime.Now,
                            UpdatedTime = DateTime.Now
                        };

                        if (Insert(printerInfo))
                        {
                            addedCount++;
                            App.Logger.Info($"初始化打印机信息: {printerName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, including one from a null printerNames list, ends the loop;
                // printers inserted before it stay and are counted in the return value.
                App.Logger.Error($"批量初始化打印机信息失败: {ex.Message}");
            }

            return addedCount;
        }

        /// <summary>
        /// 更新打印机排序值
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="sortOrder">排序值（数值越小越靠前）</param>
        /// <returns>是否成功</returns>
        public bool UpdatePrinterSortOrder(string printerName, int sortOrder)
        {
            try
            {
                // Same read-modify-write as UpdatePrinterEnable, changing only SortOrder and
                // UpdatedTime; lower values come first in GetEnabledPrintersOrdered.
                var printer = GetByPrinterName(printerName);
                if (printer == null)
                {
                    return false;
                }

                printer.SortOrder = sortOrder;
                printer.UpdatedTime = DateTime.Now;
                return UpdatePrinterInfo(printer);
            }
            catch (Exception ex)
            {
                App.Logger.Error($"更新打印机排序值失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 检查打印机是否启用
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>是否启用</returns>
        public bool IsPrinterEnabled(string printerName)
        {
            try
            {
                var printer = GetByPrinterName(printerName);
                // A printer with no row counts as enabled, whereas InitializePrinters stores newly
                // registered printers as disabled.
                return printer?.Enable ?? true;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"检查打印机启用状态失败: {ex.Message}");
                // Errors also fall back to enabled.
                return true; // 默认启用
            }
        }

        /// <summary>
        /// 获取打印机状态描述
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>状态描述</returns>
        public string GetPrinterStatusDescription(string printerName)
        {
            try
            {
                var printer = GetByPrinterName(printerName);
                if (printer == null)
                {
                    return "未知";
                }

                // The disabled check comes first, so a disabled printer reports the disabled text
                // whatever its PrinterStatus holds.
                if (!printer.Enable)
                {
                    return "已禁用";
                }

                // Status codes 0 to 3 map to fixed texts; any other value gives the same unknown
                // text as a missing row or an error.
                switch (printer.PrinterStatus)
                {
                    case 0:
                        return "正常";
                    case 1:
                        return "离线";
                    case 2:
                        return "缺纸";
                    case 3:
                        return "故障";
                    default:
                        return "未知";
                }
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取打印机状态描述失败: {ex.Message}");
                return "未知";
            }
        }
    }
}
