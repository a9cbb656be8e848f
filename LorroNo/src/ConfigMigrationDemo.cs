/*
 * Runs a console walkthrough of moving printer settings from INI storage into a database, in four
 * steps whose order matters: a status check, a round-trip through the config service, migration
 * only when the migration service says it is needed, and a final read of whichever source is then
 * in use. Each step builds its own PrinterConfigService or PrinterConfigMigrationService, so no
 * state is held in this class between steps. Each step catches its own exceptions and prints a
 * failure line, so one failing step does not stop the ones after it. GetQuickStatusReport gathers
 * the same counts and flags into a string instead of printing them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LorroNo
{
    /// <summary>
    /// 配置迁移演示和使用指南
    /// </summary>
    public static class ConfigMigrationDemo
    {
        /// <summary>
        /// 运行配置迁移完整演示
        /// </summary>
        public static async Task RunDemoAsync()
        {
            // The steps catch their own errors, so this handler only sees exceptions raised
            // outside a step's inner try, such as in the header writes at the top of each step.
            try
            {
                Console.WriteLine("========================================");
                Console.WriteLine("     打印机配置SQLite迁移系统演示");
                Console.WriteLine("========================================\n");

                // Step 1 runs before step 3 so its counts show the state before any migration, and
                // step 4 runs last so it reports the data source after a migration may have
                // switched it.
                await Step1_SystemStatusCheck();
                await Step2_ConfigServiceDemo();
                await Step3_MigrationProcessDemo();
                await Step4_FunctionalityDemo();

                Console.WriteLine("\n========================================");
                Console.WriteLine("           演示完成！");
                Console.WriteLine("========================================");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\n演示过程中发生错误: {ex.Message}");
                // Exception.ToString adds the type and stack trace to the message printed on the
                // line above.
                Console.WriteLine($"详细信息: {ex}");
            }
        }

        /// <summary>
        /// 步骤1：检查当前系统状态
        /// </summary>
        private static async Task Step1_SystemStatusCheck()
        {
            Console.WriteLine("步骤1: 系统状态检查");
            Console.WriteLine("===================");

            try
            {
                // 检查当前配置
                var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings();
                // A null result from the INI helper is counted as zero settings rather than
                // throwing.
                int iniCount = iniConfigs?.Count ?? 0;
                Console.WriteLine($"✓ INI配置数量: {iniCount}");

                var configService = new LorroNo.Services.PrinterConfigService();
                var dbConfigs = configService.GetAllPrinterSettings();
                Console.WriteLine($"✓ 数据库配置数量: {dbConfigs.Count}");
                Console.WriteLine($"✓ 当前使用数据库: {configService.IsUsingDatabase}");

                // 检查迁移状态
                var migrationService = new LorroNo.Services.PrinterConfigMigrationService();
                // The migration check here only reports; nothing is migrated until step 3.
                var needsMigration = await migrationService.NeedsMigrationAsync();
                Console.WriteLine($"✓ 需要迁移: {needsMigration}");

                Console.WriteLine($"✓ 系统状态: {(configService.IsUsingDatabase ? "已迁移到数据库" : "使用INI文件")}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 状态检查失败: {ex.Message}");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// 步骤2：演示统一配置服务
        /// </summary>
        private static async Task Step2_ConfigServiceDemo()
        {
            Console.WriteLine("步骤2: 统一配置服务演示");
            Console.WriteLine("=======================");

            try
            {
                var configService = new LorroNo.Services.PrinterConfigService();

                // 读取操作演示
                var allConfigs = configService.GetAllPrinterSettings();
                Console.WriteLine($"✓ 获取所有配置: {allConfigs.Count} 个");

                // 写入操作演示
                var testConfigName = $"DemoConfig_{DateTime.Now:yyyyMMddHHmmss}";
                // SupportsColor 2 shows as black-and-white plus color under GetColorSupportText's
                // mapping.
                var testConfig = new LorroNo.Print.INIPrinterSetting(testConfigName)
                {
                    PrinterName = "演示打印机",
                    PrinterSettingDisplayName = "演示配置",
                    PaperSize = "A4",
                    Enable = true,
                    SupportsColor = 2
                };

                // The save runs on a thread-pool thread, and its bool result only chooses which
                // message prints; the step continues either way.
                bool saved = await Task.Run(() => configService.SavePrinterSetting(testConfig));
                Console.WriteLine(saved ? $"✓ 创建测试配置: {testConfigName}" : $"✗ 创建测试配置失败: {testConfigName}");

                // 读取单个配置
                var retrievedConfig = configService.GetPrinterSetting(testConfigName);
                // A null result means the name was not found, and the detail lines are then
                // skipped without a message.
                if (retrievedConfig != null)
                {
                    Console.WriteLine($"✓ 获取配置成功: {retrievedConfig.PrinterSettingDisplayName}");
                    Console.WriteLine($"  - 打印机: {retrievedConfig.PrinterName}");
                    Console.WriteLine($"  - 纸张: {retrievedConfig.PaperSize}");
                    Console.WriteLine($"  - 启用: {retrievedConfig.Enable}");
                }

                // 删除测试配置
                await Task.Run(() => configService.DeletePrinterSetting(testConfigName));
                Console.WriteLine($"✓ 删除测试配置: {testConfigName}");

                // 验证删除
                var deletedCheck = configService.GetPrinterSetting(testConfigName);
                Console.WriteLine($"✓ 删除验证: {(deletedCheck == null ? "成功" : "失败")}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 配置服务演示失败: {ex.Message}");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// 步骤3：演示迁移流程
        /// </summary>
        private static async Task Step3_MigrationProcessDemo()
        {
            Console.WriteLine("步骤3: 迁移流程演示");
            Console.WriteLine("==================");

            try
            {
                var migrationService = new LorroNo.Services.PrinterConfigMigrationService();

                // 检查迁移需求
                var needsMigration = await migrationService.NeedsMigrationAsync();
                Console.WriteLine($"✓ 迁移需求检查: {(needsMigration ? "需要迁移" : "无需迁移或已完成")}");

                // Migration runs only when the service reports it is needed, so a second run after
                // a successful migration takes the else branch.
                if (needsMigration)
                {
                    Console.WriteLine("  开始执行迁移演示...");

                    // 执行迁移（带进度回调）
                    var progress = new Progress<(int progress, string message)>(progressInfo =>
                    {
                        Console.WriteLine($"  进度: {progressInfo.progress}% - {progressInfo.message}");
                    });

                    var result = await migrationService.MigrateAsync(progress);

                    // 显示迁移结果
                    Console.WriteLine($"✓ 迁移执行结果:");
                    Console.WriteLine($"  - 成功: {result.Success}");
                    Console.WriteLine($"  - 原始配置数: {result.OriginalCount}");
                    Console.WriteLine($"  - 迁移配置数: {result.MigratedCount}");

                    // The step and error lists are printed only when they contain entries.
                    if (result.Steps.Count > 0)
                    {
                        Console.WriteLine($"  - 执行步骤:");
                        foreach (var step in result.Steps)
                        {
                            Console.WriteLine($"    • {step}");
                        }
                    }

                    if (result.Errors.Count > 0)
                    {
                        Console.WriteLine($"  - 错误信息:");
                        foreach (var error in result.Errors)
                        {
                            Console.WriteLine($"    ✗ {error}");
                        }
                    }

                    // 验证迁移结果
                    var verification = await migrationService.VerifyMigrationAsync();
                    Console.WriteLine($"✓ 迁移验证: {(verification.Success ? "通过" : "失败")}");
                }
                else
                {
                    Console.WriteLine("  系统已迁移或无需迁移，跳过迁移演示");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 迁移流程演示失败: {ex.Message}");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// 步骤4：演示功能验证
        /// </summary>
        private static async Task Step4_FunctionalityDemo()
        {
            Console.WriteLine("步骤4: 功能验证演示");
            Console.WriteLine("==================");

            try
            {
                var configService = new LorroNo.Services.PrinterConfigService();

                // 验证当前使用的数据源
                var dataSource = configService.IsUsingDatabase ? "SQLite数据库" : "INI文件";
                Console.WriteLine($"✓ 当前数据源: {dataSource}");

                // 验证读取功能
                var startTime = System.Diagnostics.Stopwatch.StartNew();
                var configs = configService.GetAllPrinterSettings();
                startTime.Stop();

                Console.WriteLine($"✓ 读取性能: 加载{configs.Count}个配置用时{startTime.ElapsedMilliseconds}ms");

                // 验证配置完整性
                var validConfigs = configs.Where(c => !string.IsNullOrEmpty(c.PrinterName)).ToList();
                Console.WriteLine($"✓ 配置完整性: {validConfigs.Count}/{configs.Count} 个配置数据完整");

                // 显示配置样例
                if (configs.Count > 0)
                {
                    var sampleConfig = configs.First();
                    Console.WriteLine($"✓ 示例配置:");
                    Console.WriteLine($"  - 名称: {sampleConfig.PrinterSettingDisplayName}");
                    Console.WriteLine($"  - 打印机: {sampleConfig.PrinterName}");
                    Console.WriteLine($"  - 纸张: {sampleConfig.PaperSize}");
                    Console.WriteLine($"  - 启用: {sampleConfig.Enable}");
                    Console.WriteLine($"  - 支持颜色: {GetColorSupportText(sampleConfig.SupportsColor)}");
                }

                // 验证错误处理
                try
                {
                    var nonExistentConfig = configService.GetPrinterSetting("NonExistent_Config_12345");
                    Console.WriteLine($"✓ 错误处理: 查询不存在配置返回null - {nonExistentConfig == null}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✓ 错误处理: 异常被正确捕获 - {ex.Message}");
                }

                Console.WriteLine("✓ 所有功能验证完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 功能验证失败: {ex.Message}");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// 获取颜色支持文本
        /// </summary>
        private static string GetColorSupportText(int supportsColor)
        {
            // Maps the 0, 1 and 2 codes to text; any other value, such as 3 or -1, shows as
            // unknown.
            switch (supportsColor)
            {
                case 0: return "仅黑白";
                case 1: return "仅彩色";
                case 2: return "黑白及彩色";
                default: return "未知";
            }
        }

        /// <summary>
        /// 获取简要状态报告
        /// </summary>
        public static async Task<string> GetQuickStatusReport()
        {
            // Failures come back as text rather than as an exception, so callers receive a string
            // in either case.
            try
            {
                var configService = new LorroNo.Services.PrinterConfigService();
                var migrationService = new LorroNo.Services.PrinterConfigMigrationService();

                var iniConfigs = AppSettingHelper.GetAllINIPrinterSettings();
                int iniCount = iniConfigs?.Count ?? 0;

                var dbConfigs = configService.GetAllPrinterSettings();
                int dbCount = dbConfigs.Count;

                bool usingDatabase = configService.IsUsingDatabase;
                bool needsMigration = await migrationService.NeedsMigrationAsync();

                // The final status line is fixed text that appears whenever no exception occurred
                // above.
                return $"配置状态报告:\n" +
                       $"• INI配置: {iniCount} 个\n" +
                       $"• 数据库配置: {dbCount} 个\n" +
                       $"• 当前数据源: {(usingDatabase ? "数据库" : "INI文件")}\n" +
                       $"• 迁移状态: {(needsMigration ? "需要迁移" : "已完成或无需迁移")}\n" +
                       $"• 系统状态: 正常";
            }
            catch (Exception ex)
            {
                return $"状态检查失败: {ex.Message}";
            }
        }
    }
}
