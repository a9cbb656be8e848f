/*
 * Moves printer configurations from the INI settings read through AppSettingHelper into the
 * database behind PrinterConfigRepository. It backs up the INI file first and records each step as
 * text in a result object. There are two separate sets of methods. ShouldMigrate, the
 * parameterless MigrateAsync, the parameterless RollbackMigrationAsync and GetMigrationStatus keep
 * the completion flag in the ConfigMigrationCompleted app setting. NeedsMigrationAsync,
 * MigrateAsync(progress) and RollbackMigrationAsync(path) keep it in the repository. A flag
 * written by one set is never read by the other, so a caller should stay with one set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroNo.Repo;
using LorroNo.Model;
using LorroNo.Print;

namespace LorroNo.Services
{
    /// <summary>
    /// 打印机配置迁移服务，负责从INI文件迁移到数据库
    /// </summary>
    public class PrinterConfigMigrationService
    {
        /// <summary>
        /// Shared by every method. The parameterless constructor creates its own repository; the
        /// other takes one and falls back to a new one when given null.
        /// </summary>
        private readonly PrinterConfigRepository _configRepository;
        /// <summary>
        /// Backup folder under the Personal special folder, which is the Documents folder on
        /// Windows. Nothing creates it here; BackupINIFileAsync creates it on the first backup.
        /// </summary>
        private readonly string _backupPath;

        #region 构造函数

        public PrinterConfigMigrationService()
        {
            _configRepository = new PrinterConfigRepository();
            _backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LorroNo", "backup");
        }

        public PrinterConfigMigrationService(PrinterConfigRepository repository)
        {
            _configRepository = repository ?? new PrinterConfigRepository();
            _backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LorroNo", "backup");
        }

        #endregion

        #region 基础迁移方法

        /// <summary>
        /// 检查是否需要迁移
        /// </summary>
        /// <returns>是否需要迁移</returns>
        public bool ShouldMigrate()
        {
            // The flag must equal the string "True" exactly; null, "False" or any other text
            // counts as not migrated. In that case migration is needed only when the INI holds at
            // least one printer setting. Any exception is logged and reported as no migration
            // needed, so a failing INI read never starts a migration.
            try
            {
                // 检查是否已经迁移过
                var migrationCompleted = AppSettingHelper.GetSettingString("ConfigMigrationCompleted");
                if (migrationCompleted == "True")
                {
                    return false;
                }

                // 检查INI文件中是否有配置
                var iniSettings = AppSettingHelper.GetAllINIPrinterSettings();
                return iniSettings.Count > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"检查迁移状态时出错: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 执行从INI到数据库的迁移
        /// </summary>
        /// <returns>迁移结果</returns>
        public async Task<MigrationResult> MigrateAsync()
        {
            // Runs the steps in order and appends a line to Steps after each one. An exception
            // from table creation, backup, INI read or insert jumps to the outer catch, which
            // records it and returns a failed result with the completion flag unset. A call with
            // no arguments binds to this overload rather than MigrateAsync(progress), because C#
            // prefers the candidate that needs no default argument.
            var result = new MigrationResult();

            try
            {
                // 1. 初始化数据库表
                PrinterConfigRepository.InitializeTables();
                result.Steps.Add("✓ 数据库表初始化完成");

                // 2. 备份现有INI文件
                await BackupINIFileAsync();
                // The backup runs before the INI is read and before any insert. If the INI file
                // does not exist, the backup returns an empty path and migration goes on without a
                // copy.
                result.Steps.Add("✓ INI文件备份完成");

                // 3. 读取INI配置
                var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings().ToList();
                // The ToList above takes one snapshot, and the same snapshot feeds the conversion
                // loop and the later verification.
                result.OriginalConfigCount = iniConfigs.Count;
                result.Steps.Add($"✓ 从INI文件读取到 {iniConfigs.Count} 个配置");

                // An empty INI still sets the flag to "True", so ShouldMigrate returns false
                // afterwards and the INI is not examined again.
                if (iniConfigs.Count == 0)
                {
                    result.IsSuccess = true;
                    result.Steps.Add("✓ 没有需要迁移的配置");
                    AppSettingHelper.UpdateSettingString("ConfigMigrationCompleted", "True");
                    return result;
                }

                // 4. 转换并迁移配置到数据库
                var dbConfigs = new List<PrinterConfigModel>();
                // A conversion that throws is logged in Errors and the loop continues; a null
                // result is skipped without a message. Either way the entry is missing from
                // dbConfigs, so verification reports it as not migrated and the run fails.
                // Example: of 3 INI entries, 1 throws and 2 are inserted. Verification then finds
                // 1 missing, so IsSuccess is false and the flag stays unset. This method does not
                // remove the 2 inserted rows.
                foreach (var iniConfig in iniConfigs)
                {
                    try
                    {
                        var dbConfig = iniConfig.ToConfigModel();
                        if (dbConfig != null)
                        {
                            dbConfigs.Add(dbConfig);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"转换配置 {iniConfig.PrinterSettingName} 时出错: {ex.Message}");
                    }
                }

                result.Steps.Add($"✓ 转换了 {dbConfigs.Count} 个配置为数据库模型");

                // 5. 批量插入到数据库
                var migratedCount = _configRepository.BatchInsertConfigs(dbConfigs);
                // The count is what BatchInsertConfigs returns, not dbConfigs.Count, so it
                // reflects what the repository reports as inserted.
                result.MigratedConfigCount = migratedCount;
                result.Steps.Add($"✓ 成功迁移 {migratedCount} 个配置到数据库");

                // 6. 验证迁移结果
                var verificationResult = await VerifyMigrationAsync(iniConfigs);
                // Verification steps are always copied, but its errors are copied only on failure.
                // A failed verification returns before the completion flag is written.
                result.Steps.AddRange(verificationResult.Steps);

                if (!verificationResult.IsSuccess)
                {
                    result.Errors.AddRange(verificationResult.Errors);
                    result.IsSuccess = false;
                    return result;
                }

                // 7. 标记迁移完成
                AppSettingHelper.UpdateSettingString("ConfigMigrationCompleted", "True");
                // Stored with the "s" sortable ISO 8601 pattern, in local time with no offset.
                // GetMigrationStatus returns this string without parsing it.
                AppSettingHelper.UpdateSettingString("ConfigMigrationDate", DateTime.Now.ToString("s"));
                result.Steps.Add("✓ 迁移完成标记已设置");

                result.IsSuccess = true;
                result.Steps.Add("🎉 配置迁移成功完成!");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Errors.Add($"迁移过程中发生错误: {ex.Message}");
                App.Logger.Error($"配置迁移失败: {ex}");
            }

            return result;
        }

        #endregion

        #region 备份相关

        /// <summary>
        /// 备份INI文件
        /// </summary>
        /// <returns>备份文件路径</returns>
        private async Task<string> BackupINIFileAsync()
        {
            // Does the file work on a thread-pool thread and returns the backup path, or an empty
            // string when the INI file does not exist. Any IO error is rethrown wrapped, with the
            // original kept as InnerException, so the caller treats it as a failure of the whole
            // migration.
            return await Task.Run(() =>
            {
                try
                {
                    // 确保备份目录存在
                    if (!Directory.Exists(_backupPath))
                    {
                        Directory.CreateDirectory(_backupPath);
                    }

                    // 获取INI文件路径
                    var iniPath = AppSettingHelper.GetSettingString("SysIniPath");
                    if (string.IsNullOrEmpty(iniPath))
                    {
                        // When the SysIniPath setting is null or empty, falls back to sys.ini in
                        // the same LorroNo folder under Personal.
                        iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), 
                            "LorroNo", "sys.ini");
                    }

                    if (File.Exists(iniPath))
                    {
                        // 创建带时间戳的备份文件名
                        var backupFileName = $"sys_backup_{DateTime.Now:yyyyMMdd_HHmmss}.ini";
                        // The name is stamped to the second in the pattern
                        // sys_backup_yyyyMMdd_HHmmss.ini. Two backups made within the same second
                        // share a name, and the overwrite flag lets the later copy replace the
                        // earlier one.
                        var backupFilePath = Path.Combine(_backupPath, backupFileName);

                        // 复制INI文件到备份目录
                        File.Copy(iniPath, backupFilePath, true);

                        // 记录备份路径
                        AppSettingHelper.UpdateSettingString("LastBackupINIPath", backupFilePath);

                        // LastBackupINIPath is written before returning, so GetMigrationStatus can
                        // report it once migration is marked completed.
                        return backupFilePath;
                    }

                    return string.Empty;
                }
                catch (Exception ex)
                {
                    throw new Exception($"备份INI文件失败: {ex.Message}", ex);
                }
            });
        }

        #endregion

        #region 验证相关

        /// <summary>
        /// 验证迁移结果
        /// </summary>
        /// <param name="originalConfigs">原始INI配置</param>
        /// <returns>验证结果</returns>
        private async Task<MigrationResult> VerifyMigrationAsync(List<INIPrinterSetting> originalConfigs)
        {
            // Looks up each original INI entry by PrinterSettingName among all rows now in the
            // database and compares PrinterName and PaperSize. Extra database rows are ignored,
            // and when several rows share a name only the first one found is compared. Exceptions
            // become an error entry, so this method never throws. IsSuccess is true only when no
            // error was recorded.
            var result = new MigrationResult();

            await Task.Run(() =>
            {
                try
                {
                    // 检查数据库中的配置数量
                    var dbConfigs = _configRepository.GetAllConfigs();
                    result.Steps.Add($"✓ 数据库中共有 {dbConfigs.Count} 个配置");

                    // 逐个验证配置
                    foreach (var originalConfig in originalConfigs)
                    {
                        var dbConfig = dbConfigs.FirstOrDefault(c => c.PrinterSettingName == originalConfig.PrinterSettingName);

                        if (dbConfig == null)
                        {
                            result.Errors.Add($"配置 {originalConfig.PrinterSettingName} 未能正确迁移到数据库");
                            continue;
                        }

                        // 验证关键字段
                        if (dbConfig.PrinterName != originalConfig.PrinterName)
                        {
                            result.Errors.Add($"配置 {originalConfig.PrinterSettingName} 的打印机名称不匹配");
                        }

                        if (dbConfig.PaperSize != originalConfig.PaperSize)
                        {
                            result.Errors.Add($"配置 {originalConfig.PrinterSettingName} 的纸张大小不匹配");
                        }
                    }

                    if (result.Errors.Count == 0)
                    {
                        result.Steps.Add("✓ 迁移验证通过，所有配置数据一致");
                        result.IsSuccess = true;
                    }
                    else
                    {
                        result.Steps.Add($"⚠ 验证发现 {result.Errors.Count} 个问题");
                        result.IsSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"验证迁移结果时出错: {ex.Message}");
                    result.IsSuccess = false;
                }
            });

            return result;
        }

        #endregion

        #region 回滚相关

        /// <summary>
        /// 回滚迁移（恢复到INI模式）
        /// </summary>
        /// <returns>回滚是否成功</returns>
        public async Task<bool> RollbackMigrationAsync()
        {
            // Only sets the settings flag to "False" and blanks the date; database rows, backups
            // and the INI file are not touched. The method contains no await, so its task is
            // already complete when it returns. Afterwards ShouldMigrate returns true again if the
            // INI still holds settings.
            try
            {
                // 清除迁移标记
                AppSettingHelper.UpdateSettingString("ConfigMigrationCompleted", "False");
                AppSettingHelper.UpdateSettingString("ConfigMigrationDate", "");

                return true;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"回滚迁移失败: {ex}");
                return false;
            }
        }

        #endregion

        #region 迁移状态查询

        /// <summary>
        /// 获取迁移状态信息
        /// </summary>
        /// <returns>迁移状态</returns>
        public MigrationStatus GetMigrationStatus()
        {
            // Fields that are never reached keep their defaults: false, null strings and zero
            // counts.
            var status = new MigrationStatus();

            try
            {
                // 检查是否已迁移
                var migrationCompleted = AppSettingHelper.GetSettingString("ConfigMigrationCompleted");
                status.IsCompleted = migrationCompleted == "True";

                // The date and backup path are read only when the flag is "True"; otherwise they
                // stay null.
                if (status.IsCompleted)
                {
                    status.MigrationDate = AppSettingHelper.GetSettingString("ConfigMigrationDate");
                    status.BackupPath = AppSettingHelper.GetSettingString("LastBackupINIPath");
                }

                // 获取配置数量
                var dbConfigs = _configRepository.GetAllConfigs();
                // A repository failure above jumps to the outer catch, which logs it and returns
                // the status with INIConfigCount still zero.
                status.DatabaseConfigCount = dbConfigs.Count;

                // A failed INI read is swallowed without logging and reported as zero entries.
                try
                {
                    var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings();
                    status.INIConfigCount = iniConfigs.Count;
                }
                catch
                {
                    status.INIConfigCount = 0;
                }
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取迁移状态失败: {ex}");
            }

            return status;
        }

        /// <summary>
        /// 获取可用的备份文件
        /// </summary>
        /// <returns>备份文件列表</returns>
        public FileInfo[] GetAvailableBackups()
        {
            try
            {
                // Returns an empty array, never null, when the folder is missing or listing fails.
                if (!Directory.Exists(_backupPath))
                {
                    return new FileInfo[0];
                }

                // Lists only files that match sys_backup_*.ini, newest creation time first, so the
                // first element is the latest backup.
                var dirInfo = new DirectoryInfo(_backupPath);
                return dirInfo.GetFiles("sys_backup_*.ini")
                             .OrderByDescending(f => f.CreationTime)
                             .ToArray();
            }
            catch
            {
                return new FileInfo[0];
            }
        }

        #endregion

        /// <summary>
        /// 检查是否需要迁移
        /// </summary>
        public async Task<bool> NeedsMigrationAsync()
        {
            // Makes the same decision as ShouldMigrate but reads the repository's migration flag
            // instead of the app setting. Any exception, including one from the repository, counts
            // as no migration needed.
            try
            {
                // 检查是否已经迁移过
                if (await _configRepository.IsMigrationCompletedAsync())
                {
                    return false;
                }

                // 检查是否有INI配置文件
                var iniSettings = AppSettingHelper.GetAllINIPrinterSettings();
                return iniSettings.Count > 0;
            }
            catch (Exception)
            {
                // 如果检查出错，视为无需迁移
                return false;
            }
        }

        /// <summary>
        /// 执行迁移
        /// </summary>
        public async Task<PrinterConfigMigrationResult> MigrateAsync(IProgress<(int, string)> progress = null)
        {
            // Reports (percent, message) pairs through progress when it is not null: 0, 10, 20,
            // 30, 40, 50, 70, 95 and 100 on success. Unlike the parameterless overload, it checks
            // the repository flag first and backs up only when there is something to migrate. It
            // also runs no verification and counts every converted entry as migrated.
            var result = new PrinterConfigMigrationResult();

            try
            {
                progress?.Report((0, "开始迁移..."));
                result.Steps.Add("开始打印机配置迁移");

                // 第一步：检查迁移状态
                progress?.Report((10, "检查迁移状态..."));
                if (await _configRepository.IsMigrationCompletedAsync())
                {
                    result.Steps.Add("配置已经迁移过，跳过迁移");
                    result.Success = true;
                    progress?.Report((100, "迁移已完成"));
                    return result;
                }

                // 第二步：读取INI配置
                progress?.Report((20, "读取INI配置..."));
                var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings();
                result.OriginalCount = iniConfigs.Count;
                result.Steps.Add($"从INI文件读取到 {result.OriginalCount} 个打印机配置");

                // An empty INI still marks migration completed in the repository, so later
                // NeedsMigrationAsync calls return false.
                if (result.OriginalCount == 0)
                {
                    result.Steps.Add("没有配置需要迁移");
                    await _configRepository.MarkMigrationCompletedAsync();
                    result.Success = true;
                    progress?.Report((100, "迁移完成（无配置需要迁移）"));
                    return result;
                }

                // 第三步：创建备份
                progress?.Report((30, "创建配置备份..."));
                var backupPath = await BackupINIFileAsync();
                // When no INI file exists the backup path is empty, and Path.GetFileName then puts
                // an empty name into this step.
                result.Steps.Add($"创建备份文件: {Path.GetFileName(backupPath)}");

                // 第四步：初始化数据库
                progress?.Report((40, "初始化数据库..."));
                await _configRepository.InitializeTablesAsync();
                result.Steps.Add("数据库表初始化完成");

                // 第五步：转换并迁移配置
                progress?.Report((50, "转换配置格式..."));
                var dbConfigs = new List<PrinterConfigModel>();
                // Conversion errors are not caught per entry here. The first exception skips the
                // batch insert and reaches the catch, so nothing is inserted.
                foreach (var iniConfig in iniConfigs)
                {
                    // 使用静态转换方法
                    var dbConfig = iniConfig.ToConfigModel();
                    dbConfigs.Add(dbConfig);
                }
                result.Steps.Add($"转换 {dbConfigs.Count} 个配置到数据库格式");

                // 第六步：插入数据库
                progress?.Report((70, "保存到数据库..."));
                await _configRepository.BatchInsertConfigsAsync(dbConfigs);
                // MigratedCount is the number of converted entries, not a count returned by the
                // repository.
                result.MigratedCount = dbConfigs.Count;
                result.Steps.Add($"成功保存 {result.MigratedCount} 个配置到数据库");

                // 第七步：标记迁移完成
                progress?.Report((95, "标记迁移完成..."));
                await _configRepository.MarkMigrationCompletedAsync();
                result.Steps.Add("标记迁移状态为已完成");

                progress?.Report((100, "迁移成功完成"));
                result.Success = true;
                result.Steps.Add($"迁移成功完成，共迁移 {result.MigratedCount} 个配置");
            }
            catch (Exception ex)
            {
                // On failure, progress is reset to 0 with the message, and the error text goes
                // into both Errors and Steps. The completion flag is not set.
                result.Success = false;
                result.Errors.Add($"迁移失败: {ex.Message}");
                result.Steps.Add($"迁移失败: {ex.Message}");
                progress?.Report((0, $"迁移失败: {ex.Message}"));
            }

            return result;
        }

        /// <summary>
        /// 验证迁移结果
        /// </summary>
        public async Task<PrinterConfigMigrationResult> VerifyMigrationAsync()
        {
            // Compares the current INI entries with every database row, and the counts must match
            // first. For example, 5 INI entries and 4 rows produce a count error and an early
            // return, with no fields checked.
            var result = new PrinterConfigMigrationResult();

            try
            {
                // 读取INI配置
                var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings();
                result.OriginalCount = iniConfigs.Count;

                // 读取数据库配置
                var dbConfigs = await _configRepository.GetAllConfigsAsync();
                result.MigratedCount = dbConfigs.Count;

                result.Steps.Add($"INI配置数量: {result.OriginalCount}");
                result.Steps.Add($"数据库配置数量: {result.MigratedCount}");

                // 验证配置数量
                if (result.OriginalCount != result.MigratedCount)
                {
                    result.Errors.Add($"配置数量不匹配: INI({result.OriginalCount}) != 数据库({result.MigratedCount})");
                    result.Success = false;
                    return result;
                }

                // 验证每个配置的关键字段
                int validatedCount = 0;
                // An entry passes when a row with the same PrinterSettingName exists, PaperSize is
                // equal, and the row's Enable is 1 exactly when the INI Enable is true. For
                // example, INI Enable true with row Enable 2 fails, since 2 == 1 is false.
                foreach (var iniConfig in iniConfigs)
                {
                    var dbConfig = dbConfigs.FirstOrDefault(db => db.PrinterSettingName == iniConfig.PrinterSettingName);
                    if (dbConfig != null && 
                        dbConfig.PaperSize == iniConfig.PaperSize &&
                        (dbConfig.Enable == 1) == iniConfig.Enable)
                    {
                        validatedCount++;
                    }
                }

                result.Steps.Add($"验证通过的配置: {validatedCount}/{result.OriginalCount}");

                // Success needs every INI entry to pass. The error states how many failed, so 5
                // entries with 4 passing reports 1.
                if (validatedCount == result.OriginalCount)
                {
                    result.Success = true;
                    result.Steps.Add("配置验证成功");
                    }
                else
                {
                    result.Errors.Add($"有 {result.OriginalCount - validatedCount} 个配置验证失败");
                    result.Success = false;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add($"验证过程出错: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 回滚迁移
        /// </summary>
        public async Task<PrinterConfigMigrationResult> RollbackMigrationAsync(string backupFilePath)
        {
            // backupFilePath must name an existing file. A missing file or a null path throws
            // before anything is cleared, and the method returns a failed result.
            var result = new PrinterConfigMigrationResult();

            try
            {
                result.Steps.Add("开始回滚迁移");

                if (!File.Exists(backupFilePath))
                {
                    throw new Exception($"备份文件不存在: {backupFilePath}");
                }

                result.Steps.Add($"验证备份文件: {Path.GetFileName(backupFilePath)}");

                // 清空数据库配置
                await _configRepository.ClearAllConfigsAsync();
                // Rows are cleared before the repository status is reset. If the reset throws, the
                // table is left empty while the status still reads completed.
                result.Steps.Add("清空数据库配置");

                // 恢复INI配置
                result.Steps.Add("恢复INI配置（注意：需要手动验证配置）");

                // 重置迁移状态
                await _configRepository.ResetMigrationStatusAsync();
                // The AppSettingHelper flag read by ShouldMigrate is left unchanged.
                result.Steps.Add("重置迁移状态");

                result.Success = true;
                result.Steps.Add("回滚完成");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add($"回滚失败: {ex.Message}");
                result.Steps.Add($"回滚失败: {ex.Message}");
            }

            return result;
        }
    }

    /// <summary>
    /// 打印机配置迁移结果
    /// </summary>
    public class PrinterConfigMigrationResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 原始配置数量
        /// </summary>
        public int OriginalCount { get; set; }

        /// <summary>
        /// 已迁移配置数量
        /// </summary>
        public int MigratedCount { get; set; }

        /// <summary>
        /// 迁移步骤记录
        /// </summary>
        public List<string> Steps { get; set; } = new List<string>();

        /// <summary>
        /// 错误信息
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// 迁移结果类
    /// </summary>
    public class MigrationResult
    {
        /// <summary>
        /// 迁移是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 原始配置数量
        /// </summary>
        public int OriginalConfigCount { get; set; }

        /// <summary>
        /// 已迁移配置数量
        /// </summary>
        public int MigratedConfigCount { get; set; }

        /// <summary>
        /// 迁移步骤记录
        /// </summary>
        public List<string> Steps { get; set; } = new List<string>();

        /// <summary>
        /// 错误信息
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// 迁移状态类
    /// </summary>
    public class MigrationStatus
    {
        /// <summary>
        /// 是否已迁移
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// 迁移日期
        /// </summary>
        public string MigrationDate { get; set; }

        /// <summary>
        /// 备份文件路径
        /// </summary>
        public string BackupPath { get; set; }

        /// <summary>
        /// 数据库配置数量
        /// </summary>
        public int DatabaseConfigCount { get; set; }

        /// <summary>
        /// INI配置数量
        /// </summary>
        public int INIConfigCount { get; set; }
    }
}
