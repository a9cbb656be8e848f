/*
 * Stores printer configurations in one SQLite table, PrinterConfig, where each row is identified
 * by its unique PrinterSettingName and also carries a separate display name, the physical printer
 * name and print settings. InitializeTables must have run before the queries here can find the
 * table: it creates the table, adds the SortOrder and ColorOverridePreset columns to older tables,
 * and builds the indexes. Most reads and writes go through the inherited Get, Count, Save, Update
 * and Run helpers. The two deletes and the async batch insert open their own connection from
 * SimpleDbConnection instead. SaveOrUpdateConfig is the upsert path: it looks a row up by setting
 * name, then chooses the private insert or update. The Async members wrap the same kind of queries
 * in Task.Run, while the migration flag members write application settings rather than the table.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Dapper;
using LorroNo.Model;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LorroNo.Repo
{
    /// <summary>
    /// 打印机配置仓库
    /// 单一数据源，支持打印机设置名称和显示名称分离
    /// </summary>
    public class PrinterConfigRepository : SQLiteBaseRepository<PrinterConfigModel>
    {
        /// <summary>
        /// 初始化打印机配置表
        /// </summary>
        public static void InitializeTables()
        {
            // 创建表结构
            var createTableSql = @"
                CREATE TABLE IF NOT EXISTS ""PrinterConfig"" (
                    ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT,
                    ""PrinterSettingName"" TEXT NOT NULL UNIQUE,
                    ""PrinterSettingDisplayName"" TEXT,
                    ""PrinterName"" TEXT,
                    ""Enable"" INTEGER DEFAULT 0,
                    ""PrintType"" INTEGER DEFAULT 0,
                    ""PaperPosition"" INTEGER DEFAULT 0,
                    ""SupportsColor"" INTEGER DEFAULT 0,
                    ""PaperSize"" TEXT,
                    ""CanDuplex"" INTEGER DEFAULT 0,
                    ""ResolutionX"" INTEGER DEFAULT 0,
                    ""ResolutionY"" INTEGER DEFAULT 0,
                    ""ResolutionKind"" INTEGER DEFAULT 0,
                    ""PaperSource"" TEXT,
                    ""DevModeFileName"" TEXT,
                        ""SortOrder"" INTEGER DEFAULT 0,
                    ""ColorOverridePreset"" INTEGER DEFAULT 1,
                    ""CreateTime"" TEXT DEFAULT CURRENT_TIMESTAMP,
                    ""UpdateTime"" TEXT DEFAULT CURRENT_TIMESTAMP
                );";
            
            // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so an older database
            // keeps its old columns until the ALTER steps below add them; the UNIQUE on
            // PrinterSettingName is what SaveOrUpdateConfig and the batch inserts rely on to keep
            // one row per setting name.
            Run(createTableSql);

            // 为已有表添加新字段（如果不存在）
            try
            {
                // 检查 SortOrder 字段是否存在，如果不存在则添加
                if (!isExistField("SortOrder", "PrinterConfig"))
                {
                    // Added columns get the same defaults as in the CREATE statement, so old rows
                    // read SortOrder 0 and ColorOverridePreset 1 like new ones. Any exception from
                    // a field check or an ALTER is swallowed by the catch below, so index creation
                    // still runs.
                    Run("ALTER TABLE \"PrinterConfig\" ADD COLUMN \"SortOrder\" INTEGER DEFAULT 0;");
                }

                // Checked separately from SortOrder, so a table that already has one of the two
                // columns only gets the missing one.
                if (!isExistField("ColorOverridePreset", "PrinterConfig"))
                {
                    Run("ALTER TABLE \"PrinterConfig\" ADD COLUMN \"ColorOverridePreset\" INTEGER DEFAULT 1;");
                }
            }
            catch
            {
                // 忽略添加字段时的错误（字段可能已存在）
            }

            // 创建索引
            Run(@"CREATE INDEX IF NOT EXISTS idx_printer_config_name ON PrinterConfig(PrinterSettingName);");
            // Both indexes use IF NOT EXISTS, so calling InitializeTables again does not fail on
            // them.
            Run(@"CREATE INDEX IF NOT EXISTS idx_printer_config_printer_name ON PrinterConfig(PrinterName);");
        }

        /// <summary>
        /// 获取所有配置
        /// </summary>
        /// <returns>配置列表</returns>
        public List<PrinterConfigModel> GetAllConfigs()
        {
            // Sorted by SortOrder, then PrinterName, then display name, with NULL names first as
            // SQLite sorts them: rows (1, printer A), (0, B), (0, A) come back as (0, A), (0, B),
            // (1, A).
            string sql = @"
                SELECT * FROM PrinterConfig 
                ORDER BY SortOrder ASC, PrinterName, PrinterSettingDisplayName";
            
            return Get<PrinterConfigModel>(sql).ToList();
        }

        /// <summary>
        /// 根据设置名称获取配置
        /// </summary>
        /// <param name="settingName">打印机设置名称</param>
        /// <returns>配置对象</returns>
        public PrinterConfigModel GetConfigByName(string settingName)
        {
            // Exact, case-sensitive match under SQLite's default BINARY collation; because
            // PrinterSettingName is UNIQUE there is at most one row, and FirstOrDefault gives null
            // when none matches.
            string sql = @"
                SELECT * FROM PrinterConfig 
                WHERE PrinterSettingName = @settingName";
            
            return Get<PrinterConfigModel>(sql, new { settingName = settingName }).FirstOrDefault();
        }

        /// <summary>
        /// 根据打印机名称获取配置
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>配置列表</returns>
        public List<PrinterConfigModel> GetConfigsByPrinterName(string printerName)
        {
            // Only rows for one physical printer, ordered by SortOrder then display name; a null
            // printerName matches nothing because NULL = NULL is not true in SQL.
            string sql = @"
                SELECT * FROM PrinterConfig 
                WHERE PrinterName = @printerName 
                ORDER BY SortOrder ASC, PrinterSettingDisplayName";
            
            return Get<PrinterConfigModel>(sql, new { printerName = printerName }).ToList();
        }

        /// <summary>
        /// 获取启用的配置
        /// </summary>
        /// <returns>启用的配置列表</returns>
        public List<PrinterConfigModel> GetEnableConfigs()
        {
            // Only rows whose Enable column holds exactly 1 count as enabled; the column defaults
            // to 0.
            string sql = @"
                SELECT * FROM PrinterConfig 
                WHERE Enable = 1 
                ORDER BY SortOrder ASC, PrinterName, PrinterSettingDisplayName";
            
            return Get<PrinterConfigModel>(sql).ToList();
        }

        /// <summary>
        /// 保存或更新配置
        /// </summary>
        /// <param name="config">配置对象</param>
        /// <returns>影响的行数</returns>
        public int SaveOrUpdateConfig(PrinterConfigModel config)
        {
            // The lookup by setting name decides between update and insert; a null config throws
            // NullReferenceException here before any database work.
            var existConfig = GetConfigByName(config.PrinterSettingName);
            if (existConfig != null)
            {
                // 更新现有配置
                config.ID = existConfig.ID;
                // The caller's ID is replaced with the stored one because UpdateConfig targets the
                // row by ID; CreateTime is left as stored since the UPDATE never writes it. The
                // "s" format is a sortable local time, yyyy-MM-ddTHH:mm:ss.
                config.UpdateTime = DateTime.Now.ToString("s");
                return UpdateConfig(config);
            }
            else
            {
                // 插入新配置
                config.CreateTime = DateTime.Now.ToString("s");
                // New rows get both timestamps from the local clock in the same "s" format instead
                // of the CURRENT_TIMESTAMP column defaults.
                config.UpdateTime = DateTime.Now.ToString("s");
                return InsertConfig(config);
            }
        }

        /// <summary>
        /// 插入新配置
        /// </summary>
        /// <param name="config">配置对象</param>
        /// <returns>影响的行数</returns>
        private int InsertConfig(PrinterConfigModel config)
        {
            // Lists every column except ID, so SQLite assigns the AUTOINCREMENT key; the @ names
            // match properties of config, and a PrinterSettingName already stored breaks the
            // UNIQUE constraint.
            string sql = @"
                INSERT INTO PrinterConfig 
                (PrinterSettingName, PrinterSettingDisplayName, PrinterName, Enable, PrintType, 
                 PaperPosition, SupportsColor, PaperSize, CanDuplex, ResolutionX, ResolutionY, 
                 ResolutionKind, PaperSource, DevModeFileName, SortOrder, ColorOverridePreset, CreateTime, UpdateTime)
                VALUES 
                (@PrinterSettingName, @PrinterSettingDisplayName, @PrinterName, @Enable, @PrintType, 
                 @PaperPosition, @SupportsColor, @PaperSize, @CanDuplex, @ResolutionX, @ResolutionY, 
                 @ResolutionKind, @PaperSource, @DevModeFileName, @SortOrder, @ColorOverridePreset, @CreateTime, @UpdateTime)";
            
            return Save(config, sql);
        }

        /// <summary>
        /// 更新配置
        /// </summary>
        /// <param name="config">配置对象</param>
        /// <returns>影响的行数</returns>
        private int UpdateConfig(PrinterConfigModel config)
        {
            // Rewrites every column except ID, PrinterSettingName and CreateTime, so the setting
            // name cannot change through this path and the creation time survives; an ID matching
            // no row updates nothing.
            string sql = @"
                UPDATE PrinterConfig SET 
                    PrinterSettingDisplayName = @PrinterSettingDisplayName,
                    PrinterName = @PrinterName,
                    Enable = @Enable,
                    PrintType = @PrintType,
                    PaperPosition = @PaperPosition,
                    SupportsColor = @SupportsColor,
                    PaperSize = @PaperSize,
                    CanDuplex = @CanDuplex,
                    ResolutionX = @ResolutionX,
                    ResolutionY = @ResolutionY,
                    ResolutionKind = @ResolutionKind,
                    PaperSource = @PaperSource,
                    DevModeFileName = @DevModeFileName,
                    SortOrder = @SortOrder,
                    ColorOverridePreset = @ColorOverridePreset,
                    UpdateTime = @UpdateTime
                WHERE ID = @ID";
            
            return Update(config, sql);
        }

        /// <summary>
        /// 删除配置
        /// </summary>
        /// <param name="settingName">设置名称</param>
        /// <returns>影响的行数</returns>
        public int DeleteConfig(string settingName)
        {
            // Runs Dapper's Execute on a connection of its own; the result is the number of rows
            // deleted, 0 when the setting name is not stored.
            string sql = "DELETE FROM PrinterConfig WHERE PrinterSettingName = @settingName";
            
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                int result = conn.Execute(sql, new { settingName = settingName });
                // The using block disposes the connection even if Execute throws; this explicit
                // Close only runs on success.
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// 异步获取指定打印机的配置列表
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>配置列表</returns>
        public async Task<List<PrinterConfigModel>> GetConfigsByPrinterNameAsync(string printerName)
        {
            // Task.Run moves the synchronous query onto a thread-pool thread; unlike
            // GetConfigsByPrinterName this query has no ORDER BY, so row order is not defined.
            return await Task.Run(() =>
            {
                string sql = "SELECT * FROM PrinterConfig WHERE PrinterName = @printerName";
                return Get<PrinterConfigModel>(sql, new { printerName = printerName }).ToList();
            });
        }

        /// <summary>
        /// 异步获取所有配置
        /// </summary>
        /// <returns>所有配置列表</returns>
        public async Task<List<PrinterConfigModel>> GetAllConfigsAsync()
        {
            // Same query and ordering as GetAllConfigs, run on a thread-pool thread.
            return await Task.Run(() =>
            {
                string sql = "SELECT * FROM PrinterConfig ORDER BY SortOrder ASC, PrinterName, PrinterSettingDisplayName";
                return Get<PrinterConfigModel>(sql).ToList();
            });
        }

        /// <summary>
        /// 检查配置迁移是否已完成
        /// </summary>
        /// <returns>是否已完成迁移</returns>
        public async Task<bool> IsMigrationCompletedAsync()
        {
            // Judges completion from the database alone: the table must exist and hold at least
            // one row. It does not read the ConfigMigrationCompleted setting that
            // MarkMigrationCompletedAsync writes.
            return await Task.Run(() =>
            {
                try
                {
                    // 检查配置表是否存在且有数据
                    var tableExistsSql = "SELECT name FROM sqlite_master WHERE type='table' AND name='PrinterConfig'";
                    // sqlite_master lists schema objects, so this yields the table name when the
                    // table exists and no name otherwise, which the IsNullOrEmpty check turns into
                    // false.
                    var tableExists = ExecuteScalar<string>(tableExistsSql);
                    
                    if (string.IsNullOrEmpty(tableExists))
                    {
                        return false;
                    }

                    // 检查是否有配置数据
                    var countSql = "SELECT COUNT(*) FROM PrinterConfig";
                    var count = Count(countSql);
                    
                    return count > 0;
                }
                catch (Exception)
                {
                    // Any exception is reported as not migrated rather than thrown, so callers
                    // cannot tell an error from an empty table.
                    return false;
                }
            });
        }

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        /// <returns>连接测试任务</returns>
        public async Task TestConnectionAsync()
        {
            // SELECT 1 touches no table, so this only shows that a query can be run; any failure
            // surfaces as an exception from the awaited task.
            await Task.Run(() =>
            {
                // 执行简单查询测试连接
                var sql = "SELECT 1";
                Count(sql);
            });
        }

        /// <summary>
        /// 标记迁移已完成
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task MarkMigrationCompletedAsync()
        {
            // These writes go to application settings through AppSettingHelper, not to SQLite, and
            // run synchronously on the caller's thread; awaiting Task.CompletedTask only completes
            // the async signature.
            AppSettingHelper.UpdateSettingString("ConfigMigrationCompleted", "True");
            AppSettingHelper.UpdateSettingString("ConfigMigrationDate", DateTime.Now.ToString("s"));
            await Task.CompletedTask;
        }

        /// <summary>
        /// 重置迁移状态
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task ResetMigrationStatusAsync()
        {
            // Reverses MarkMigrationCompletedAsync by storing the string False and blanking the
            // date; it does no database work either.
            AppSettingHelper.UpdateSettingString("ConfigMigrationCompleted", "False");
            AppSettingHelper.UpdateSettingString("ConfigMigrationDate", "");
            await Task.CompletedTask;
        }

        /// <summary>
        /// 清空所有配置数据
        /// </summary>
        /// <returns>异步任务</returns>
        public async Task ClearAllConfigsAsync()
        {
            await Task.Run(() =>
            {
                // Removes every row but keeps the table; with AUTOINCREMENT SQLite keeps the
                // highest used ID in sqlite_sequence, so later rows continue numbering instead of
                // reusing old IDs.
                Run("DELETE FROM PrinterConfig");
            });
        }

        /// <summary>
        /// 异步初始化打印机配置表
        /// </summary>
        /// <returns>初始化任务</returns>
        public async Task InitializeTablesAsync()
        {
            // Runs the static InitializeTables on a thread-pool thread; an exception from table or
            // index creation is rethrown when the task is awaited.
            await Task.Run(() =>
            {
                InitializeTables();
            });
        }

        /// <summary>
        /// 批量插入配置数据
        /// </summary>
        /// <param name="configs">配置列表</param>
        /// <returns>插入的记录数</returns>
        public async Task<int> BatchInsertConfigsAsync(List<PrinterConfigModel> configs)
        {
            // Null or empty input returns 0 at once, without starting a task or opening a
            // connection.
            if (configs == null || configs.Count == 0)
            {
                return 0;
            }

            return await Task.Run(() =>
            {
                using (var conn = SimpleDbConnection())
                {
                    conn.Open();
                    // All inserts share one transaction on one connection, so the batch is all or
                    // nothing: if the third of five configs breaks the UNIQUE constraint on
                    // PrinterSettingName, the first two are rolled back and the exception
                    // propagates.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            int totalInserted = 0;
                            // Plain INSERT, so a stored setting name is an error here, whereas
                            // BatchInsertConfigs replaces it. Timestamps come from SQLite's
                            // CURRENT_TIMESTAMP, which is UTC as yyyy-MM-dd HH:mm:ss, not the
                            // local "s" format the other writers use.
                            var sql = @"INSERT INTO PrinterConfig 
                                         (PrinterSettingName, PrinterSettingDisplayName, PrinterName, Enable, 
                                          PrintType, PaperPosition, SupportsColor, PaperSize, CanDuplex, 
                                          ResolutionX, ResolutionY, ResolutionKind, PaperSource, DevModeFileName, SortOrder, ColorOverridePreset,
                                          CreateTime, UpdateTime) 
                                         VALUES 
                                         (@PrinterSettingName, @PrinterSettingDisplayName, @PrinterName, @Enable, 
                                          @PrintType, @PaperPosition, @SupportsColor, @PaperSize, @CanDuplex, 
                                          @ResolutionX, @ResolutionY, @ResolutionKind, @PaperSource, @DevModeFileName, @SortOrder, @ColorOverridePreset,
                                          CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";

                            foreach (var config in configs)
                            {
                                // Each config supplies its parameters by property name; Execute
                                // returns 1 per inserted row, so on success totalInserted equals
                                // configs.Count.
                                var result = conn.Execute(sql, config, transaction);
                                totalInserted += result;
                            }

                            transaction.Commit();
                            conn.Close();
                            return totalInserted;
                        }
                        catch
                        {
                            // After the rollback, throw rethrows the original exception with its
                            // stack, so the awaiting caller sees the failure.
                            transaction.Rollback();
                            conn.Close();
                            throw;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 根据打印机名称删除配置（同步方法）
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>删除的记录数</returns>
        public int DeleteConfigsByPrinterName(string printerName)
        {
            // PrinterName is not unique, so this can remove several configurations at once; the
            // return value is how many were removed.
            var sql = "DELETE FROM PrinterConfig WHERE PrinterName = @printerName";
            
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                int result = conn.Execute(sql, new { printerName = printerName });
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// 检查配置是否存在
        /// </summary>
        /// <param name="settingName">打印机设置名称</param>
        /// <returns>是否存在</returns>
        public bool ConfigExists(string settingName)
        {
            // Counts instead of loading the row; the UNIQUE constraint keeps the count at 0 or 1.
            var sql = "SELECT COUNT(*) FROM PrinterConfig WHERE PrinterSettingName = @settingName";
            var count = Count(sql, new { settingName = settingName });
            return count > 0;
        }

        /// <summary>
        /// 批量插入配置
        /// </summary>
        /// <param name="configs">配置列表</param>
        /// <returns>插入的记录数</returns>
        public int BatchInsertConfigs(List<PrinterConfigModel> configs)
        {
            // Null or empty input returns 0 without touching the database.
            if (configs == null || configs.Count == 0)
            {
                return 0;
            }

            int totalInserted = 0;
            // INSERT OR REPLACE settles a clash on the UNIQUE PrinterSettingName by deleting the
            // old row and inserting a new one, so a replaced config gets a new ID and a fresh
            // CreateTime, unlike SaveOrUpdateConfig, which keeps both.
            var sql = @"
                INSERT OR REPLACE INTO PrinterConfig 
                (PrinterSettingName, PrinterSettingDisplayName, PrinterName, Enable, PrintType, 
                 PaperPosition, SupportsColor, PaperSize, CanDuplex, ResolutionX, ResolutionY, 
                 ResolutionKind, PaperSource, DevModeFileName, SortOrder, ColorOverridePreset, CreateTime, UpdateTime)
                VALUES 
                (@PrinterSettingName, @PrinterSettingDisplayName, @PrinterName, @Enable, @PrintType, 
                 @PaperPosition, @SupportsColor, @PaperSize, @CanDuplex, @ResolutionX, @ResolutionY, 
                 @ResolutionKind, @PaperSource, @DevModeFileName, @SortOrder, @ColorOverridePreset, @CreateTime, @UpdateTime)";

            // Rows are saved one by one with no shared transaction, so an exception partway
            // through leaves the earlier rows written and the count so far is lost.
            foreach (var config in configs)
            {
                // The timestamps are written onto the caller's objects, so the list passed in is
                // modified.
                config.CreateTime = DateTime.Now.ToString("s");
                config.UpdateTime = DateTime.Now.ToString("s");
                totalInserted += Save(config, sql);
            }

            return totalInserted;
        }
    }
}
