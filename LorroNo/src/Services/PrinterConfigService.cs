/*
 * Serves printer configurations stored in the database to callers that work with INIPrinterSetting
 * objects. Reads convert each PrinterConfigModel through INIPrinterSetting.FromDatabaseModel, and
 * writes convert back with ToConfigModel. Nothing is cached: every call queries
 * PrinterConfigRepository again, which is why the refresh methods have empty bodies. Failed reads
 * are logged and return empty lists. Writes and deletes report success as a bool, which is true
 * when the repository returns a positive count. GetEnablePrinterSettings also checks
 * PrinterInfoRepository so that only configs for enabled printers are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroNo.Print;
using LorroNo.Repo;
using LorroNo.Model;

namespace LorroNo.Services
{
    /// <summary>
    /// 打印机配置服务，基于SQLite数据库存储
    /// </summary>
    public class PrinterConfigService
    {
        /// <summary>
        /// Every read goes to this repository, since the service keeps no copy of the data.
        /// </summary>
        private readonly PrinterConfigRepository _configRepository;
        /// <summary>
        /// Supplies the printers counted as enabled when GetEnablePrinterSettings filters
        /// configurations.
        /// </summary>
        private readonly PrinterInfoRepository _printerInfoRepository;

        #region 构造函数和初始化

        /// <summary>
        /// Each constructor calls the static InitializeTables, so every new instance runs table
        /// setup again before its first query.
        /// </summary>
        public PrinterConfigService()
        {
            _configRepository = new PrinterConfigRepository();
            _printerInfoRepository = new PrinterInfoRepository();
            // 确保数据库表已初始化
            PrinterConfigRepository.InitializeTables();
        }

        /// <summary>
        /// A null repository falls back to a new one. The printer-info repository is always created
        /// here and cannot be passed in.
        /// </summary>
        public PrinterConfigService(PrinterConfigRepository repository)
        {
            _configRepository = repository ?? new PrinterConfigRepository();
            _printerInfoRepository = new PrinterInfoRepository();
            // 确保数据库表已初始化
            PrinterConfigRepository.InitializeTables();
        }

        #endregion

        #region 核心业务方法

        /// <summary>
        /// 获取当前启用的打印机配置列表
        /// 替代原来的 AppSettingHelper.GetAllINIPrinterSettings()
        /// </summary>
        /// <returns>启用的打印机配置列表</returns>
        public List<INIPrinterSetting> GetAllPrinterSettings()
        {
            // Returns every stored configuration, enabled or not, converted to INIPrinterSetting.
            // A database error gives an empty list.
            return GetSettingsFromDatabase();
        }

        /// <summary>
        /// 根据设置名称获取配置
        /// </summary>
        /// <param name="settingName">配置名称</param>
        /// <returns>配置对象，不存在则返回null</returns>
        public INIPrinterSetting GetPrinterSetting(string settingName)
        {
            // Returns null when no row has that name.
            var dbConfig = _configRepository.GetConfigByName(settingName);
            return dbConfig != null ? ConvertToINIPrinterSetting(dbConfig) : null;
        }

        /// <summary>
        /// 根据打印机名称获取配置列表
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>该打印机的配置列表</returns>
        public List<INIPrinterSetting> GetPrinterSettingsByPrinterName(string printerName)
        {
            var dbConfigs = _configRepository.GetConfigsByPrinterName(printerName);
            return dbConfigs.Select(ConvertToINIPrinterSetting).ToList();
        }

        /// <summary>
        /// 获取启用的打印机配置列表（过滤出系统中已有的打印机）
        /// </summary>
        /// <returns>启用的打印机配置列表</returns>
        public List<INIPrinterSetting> GetEnablePrinterSettings()
        {
            // Keeps an enabled config only if its PrinterName exactly matches, case-sensitively
            // through List.Contains, the name of a printer that the info repository reports as
            // enabled. For example, with enabled configs for printers A and B and only A enabled,
            // just A's configs are returned. Any error is logged and gives an empty list.
            try
            {
                // 获取系统中已安装的打印机列表
                var enabledPrinterModels = _printerInfoRepository.GetEnabledPrinters();
                var enabledPrinters = enabledPrinterModels.Select(p => p.PrinterName).ToList();

                // 过滤出系统已安装的打印机配置
                var enableConfigs = _configRepository.GetEnableConfigs();
                var filteredConfigs = enableConfigs.Where(config => 
                    enabledPrinters.Contains(config.PrinterName)).ToList();

                // 转换为INIPrinterSetting格式返回
                return filteredConfigs.Select(ConvertToINIPrinterSetting).ToList();
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取启用的打印机配置失败: {ex.Message}");
                return new List<INIPrinterSetting>();
            }
        }

        /// <summary>
        /// 保存打印机配置
        /// </summary>
        /// <param name="setting">配置对象</param>
        /// <returns>保存是否成功</returns>
        public bool SavePrinterSetting(INIPrinterSetting setting)
        {
            try
            {
                // Success means the repository reported more than zero affected rows. An exception
                // is logged and also gives false.
                var dbConfig = setting.ToConfigModel();
                var result = _configRepository.SaveOrUpdateConfig(dbConfig);
                return result > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"保存打印机配置失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 根据 SettingName 删除配置
        /// </summary>
        /// <param name="settingName">配置名称</param>
        /// <returns>删除是否成功</returns>
        public bool DeletePrinterSetting(string settingName)
        {
            try
            {
                // A name with no matching row returns false just as a failure does, so the result
                // cannot tell the two apart.
                var result = _configRepository.DeleteConfig(settingName);
                return result > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"删除打印机配置失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 根据打印机名称删除所有相关配置
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>删除是否成功</returns>
        public bool DeletePrinterSettings(string printerName)
        {
            try
            {
                // Returns false both when the printer had no configs and on error.
                var result = _configRepository.DeleteConfigsByPrinterName(printerName);
                return result > 0;
            }
            catch (Exception ex)
            {
                App.Logger.Error($"删除打印机配置失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 检查配置是否存在
        /// </summary>
        /// <param name="settingName">配置名称</param>
        /// <returns>是否存在</returns>
        public bool ConfigExists(string settingName)
        {
            return _configRepository.ConfigExists(settingName);
        }

        /// <summary>
        /// 刷新配置数据（测试控制器中的方法）
        /// </summary>
        public void RefreshSettings()
        {
            // 在数据库模式下，每次查询都是从数据库获取最新数据
        }

        /// <summary>
        /// 刷新数据源（兼容性方法）
        /// </summary>
        public void RefreshDataSource()
        {
            // 在数据库模式下，数据始终是最新的
        }

        #endregion

        #region 属性

        /// <summary>
        /// 是否正在使用数据库存储
        /// </summary>
        public bool IsUsingDatabase => true;

        #endregion

        #region 统计和分析方法

        /// <summary>
        /// 获取配置统计信息
        /// </summary>
        /// <returns>统计信息</returns>
        public ConfigurationStatistics GetConfigurationStatistics()
        {
            // Fields keep their defaults from the point where a step throws. DataSource is set
            // only when both groupings succeed.
            var stats = new ConfigurationStatistics();

            try
            {
                var configs = GetAllPrinterSettings();
                stats.TotalConfigurations = configs.Count;
                stats.EnableConfigurations = configs.Count(c => c.Enable);
                // Counts every configuration that is not enabled, so 10 in total with 7 enabled
                // gives 3.
                stats.PrivateConfigurations = stats.TotalConfigurations - stats.EnableConfigurations;

                // 按打印机分组
                stats.PrinterGroups = configs.GroupBy(c => c.PrinterName)
                                            .ToDictionary(g => g.Key, g => g.Count());

                // 按打印类型分组
                stats.PrintTypeGroups = configs.GroupBy(c => c.PrintType)
                                              .ToDictionary(g => GetPrintTypeDescription(g.Key), g => g.Count());

                // Reaching this line means both dictionaries were built. A null PrinterName would
                // make ToDictionary throw and send control to the catch before DataSource is set.
                stats.DataSource = "SQLite数据库";
            }
            catch (Exception ex)
            {
                App.Logger.Error($"获取配置统计信息失败: {ex.Message}");
            }

            return stats;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 从数据库获取配置
        /// </summary>
        /// <returns>配置列表</returns>
        private List<INIPrinterSetting> GetSettingsFromDatabase()
        {
            // Errors are logged and produce an empty list instead of propagating to the caller.
            try
            {
                var dbConfigs = _configRepository.GetAllConfigs();
                return dbConfigs.Select(ConvertToINIPrinterSetting).ToList();
            }
            catch (Exception ex)
            {
                App.Logger.Error($"从数据库读取配置失败: {ex.Message}");
                return new List<INIPrinterSetting>();
            }
        }

        /// <summary>
        /// 将数据库模型转换为INI配置对象
        /// </summary>
        /// <param name="dbConfig">数据库配置模型</param>
        /// <returns>INI配置对象</returns>
        private INIPrinterSetting ConvertToINIPrinterSetting(PrinterConfigModel dbConfig)
        {
            // Every read method maps rows through this one call, so all of them share the same
            // conversion.
            return INIPrinterSetting.FromDatabaseModel(dbConfig);
        }

        /// <summary>
        /// 获取打印类型描述
        /// </summary>
        /// <param name="printType">打印类型</param>
        /// <returns>描述字符串</returns>
        private string GetPrintTypeDescription(int printType)
        {
            // Types 0 to 3 get fixed names, and any other value keeps its number, so 5 gives
            // 未知类型(5). Different types therefore never share a description, and the statistics
            // dictionary gets no duplicate keys.
            return printType switch
            {
                0 => "文档打印",
                1 => "图片打印", 
                2 => "证件照冲印",
                3 => "扫描打印",
                _ => $"未知类型({printType})"
            };
        }

        #endregion
    }
}
