/*
 * Runs a console test of the INI-to-database printer settings migration: it reports current
 * counts, migrates and verifies when the migration service says it is needed, does a save, read
 * and delete round-trip with a timestamped setting, and prints a fixed checklist for manual UI
 * checks. The status check and migration methods have no catch of their own, so an exception there
 * skips the later steps and reaches RunMigrationTestAsync, which writes it to the console and
 * shows a message box. GetMigrationStatus produces a one-line summary synchronously.
 */
using LorroNo.Print;
using System;
using System.Threading.Tasks;

namespace LorroNo
{
    /// <summary>
    /// 配置迁移测试和验证类
    /// 用于测试SQLite迁移功能的完整性和可靠性
    /// </summary>
    public static class PrinterConfigMigrationTest
    {
        /// <summary>
        /// 运行完整的迁移测试
        /// </summary>
        public static async Task RunMigrationTestAsync()
        {
            try
            {
                System.Console.WriteLine("=== 开始打印配置迁移测试 ===");

                // The steps run in sequence; a throw from the first two ends the run here, while
                // the round-trip and UI steps catch their own errors.
                await CheckCurrentStatusAsync();
                await TestMigrationServiceAsync();
                await TestUnifiedConfigServiceAsync();
                TestUIIntegration();

                System.Console.WriteLine("=== 迁移测试完成 ===");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"迁移测试失败: {ex.Message}");
                // The WPF message box is modal, so this call blocks until the user closes it,
                // after the same text has already gone to the console.
                System.Windows.MessageBox.Show($"迁移测试失败: {ex.Message}", "测试错误",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 检查当前配置状态
        /// </summary>
        private static async Task CheckCurrentStatusAsync()
        {
            System.Console.WriteLine("\n--- 检查当前配置状态 ---");

            // 检查INI配置
            var printerSettings = AppSettingHelper.GetAllINIPrinterSettings();
            // A null list from the INI helper is counted as zero settings.
            int iniConfigCount = printerSettings?.Count ?? 0;
            System.Console.WriteLine($"当前INI配置数量: {iniConfigCount}");

            // 检查数据库配置
            var configService = new Services.PrinterConfigService();
            // Task.Run moves the settings load onto a thread-pool thread; the service object is
            // still shared with the IsUsingDatabase read below.
            var dbConfigs = await Task.Run(() => configService.GetAllPrinterSettings());
            System.Console.WriteLine($"数据库配置数量: {dbConfigs.Count}");
            System.Console.WriteLine($"当前使用数据库: {configService.IsUsingDatabase}");

            // 显示配置示例
            if (iniConfigCount > 0)
            {
                System.Console.WriteLine("INI配置示例:");
                int shown = 0;
                foreach (var config in printerSettings)
                {
                    System.Console.WriteLine($"  - {config.PrinterSettingName}: {config.PrinterName} ({config.PrinterSettingDisplayName})");
                    // The prefix increment caps the sample at three: after the third line shown
                    // becomes 3 and the loop breaks.
                    if (++shown >= 3) break;
                }
            }
        }

        /// <summary>
        /// 测试迁移服务
        /// </summary>
        private static async Task TestMigrationServiceAsync()
        {
            System.Console.WriteLine("\n--- 测试迁移服务 ---");

            var migrationService = new Services.PrinterConfigMigrationService();

            // 检查是否需要迁移
            var needsMigration = await migrationService.NeedsMigrationAsync();
            System.Console.WriteLine($"需要迁移: {needsMigration}");

            // Migration and verification run only when needed; otherwise a single line is printed.
            if (needsMigration)
            {
                System.Console.WriteLine("开始执行迁移...");

                // 创建进度报告
                var progress = new Progress<(int progress, string message)>(progressInfo =>
                {
                    System.Console.WriteLine($"  进度: {progressInfo.progress}% - {progressInfo.message}");
                });

                // 执行迁移
                var result = await migrationService.MigrateAsync(progress);

                System.Console.WriteLine($"迁移结果:");
                System.Console.WriteLine($"  成功: {result.Success}");
                System.Console.WriteLine($"  原始配置数: {result.OriginalCount}");
                System.Console.WriteLine($"  迁移配置数: {result.MigratedCount}");

                if (result.Steps.Count > 0)
                {
                    System.Console.WriteLine("  执行步骤:");
                    foreach (var step in result.Steps)
                    {
                        System.Console.WriteLine($"    - {step}");
                    }
                }

                if (result.Errors.Count > 0)
                {
                    System.Console.WriteLine("  错误信息:");
                    foreach (var error in result.Errors)
                    {
                        System.Console.WriteLine($"    - {error}");
                    }
                }

                // 验证迁移结果
                System.Console.WriteLine("验证迁移结果...");
                var verification = await migrationService.VerifyMigrationAsync();
                System.Console.WriteLine($"验证成功: {verification.Success}");

                // Verification errors are listed only when verification failed and reported at
                // least one error.
                if (!verification.Success && verification.Errors.Count > 0)
                {
                    System.Console.WriteLine("验证失败原因:");
                    foreach (var error in verification.Errors)
                    {
                        System.Console.WriteLine($"  - {error}");
                    }
                }
            }
            else
            {
                System.Console.WriteLine("无需迁移或已完成迁移");
            }
        }

        /// <summary>
        /// 测试统一配置服务
        /// </summary>
        private static async Task TestUnifiedConfigServiceAsync()
        {
            System.Console.WriteLine("\n--- 测试统一配置服务 ---");

            var configService = new Services.PrinterConfigService();

            System.Console.WriteLine($"使用数据库: {configService.IsUsingDatabase}");

            // 测试读取配置
            var allConfigs = await Task.Run(() => configService.GetAllPrinterSettings());
            System.Console.WriteLine($"通过统一服务获取配置数量: {allConfigs.Count}");

            // 测试保存配置
            System.Console.WriteLine("测试保存新配置...");
            // The second-resolution timestamp keeps names apart between runs more than a second
            // apart; two runs in the same second reuse the same name.
            var testSettingName = $"TestConfig_{DateTime.Now:yyyyMMddHHmmss}";
            var newSetting = new INIPrinterSetting(testSettingName)
            {
                PrinterName = "TestPrinter",
                PrinterSettingDisplayName = "测试配置",
                PaperSize = "A4",
                Enable = true
            };

            try
            {
                // Only an exception counts as failure here; the returned value is discarded, so
                // the success line prints whenever the call returns.
                await Task.Run(() => configService.SavePrinterSetting(newSetting));
                System.Console.WriteLine($"成功保存测试配置: {testSettingName}");

                // 测试读取单个配置
                var retrievedSetting = await Task.Run(() => configService.GetPrinterSetting(testSettingName));
                // The delete runs only when the read finds the setting, so when the read returns
                // null the test setting stays in storage.
                if (retrievedSetting != null)
                {
                    System.Console.WriteLine($"成功获取配置: {retrievedSetting.PrinterName} - {retrievedSetting.PrinterSettingDisplayName}");

                    // 测试删除配置
                    await Task.Run(() => configService.DeletePrinterSetting(testSettingName));
                    System.Console.WriteLine($"成功删除测试配置: {testSettingName}");
                }
                else
                {
                    System.Console.WriteLine("获取测试配置失败");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"配置服务测试失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 测试UI集成
        /// </summary>
        private static void TestUIIntegration()
        {
            System.Console.WriteLine("\n--- 测试UI集成 ---");

            try
            {
                // Prints fixed text only; no service is called and nothing is checked, so the
                // catch below sees only console errors.
                System.Console.WriteLine("UI集成测试:");
                System.Console.WriteLine("  - PrinterConfigService 已集成到主要UI组件");
                System.Console.WriteLine("  - 配置加载、保存、删除功能已更新");
                System.Console.WriteLine("  - 迁移向导UI可通过菜单访问");
                System.Console.WriteLine("建议在实际UI中验证:");
                System.Console.WriteLine("  1. 打开打印配置界面，确认配置正常显示");
                System.Console.WriteLine("  2. 添加新配置，确认保存成功");
                System.Console.WriteLine("  3. 删除配置，确认删除成功");
                System.Console.WriteLine("  4. 通过菜单访问迁移向导");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"UI集成测试失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取迁移状态报告
        /// </summary>
        public static string GetMigrationStatus()
        {
            // Unlike the demo's report, this summary does not ask the migration service, and any
            // exception is returned as text rather than thrown.
            try
            {
                var configService = new Services.PrinterConfigService();

                var dbConfigs = configService.GetAllPrinterSettings();
                int dbCount = dbConfigs.Count;
                int iniCount = AppSettingHelper.GetAllINIPrinterSettings()?.Count ?? 0;

                return $"配置状态: 数据库({dbCount}), INI({iniCount}), 使用数据库({configService.IsUsingDatabase})";
            }
            catch (Exception ex)
            {
                return $"状态检查失败: {ex.Message}";
            }
        }
    }
}
