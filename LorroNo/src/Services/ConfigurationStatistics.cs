/*
 * Plain data holder with three integer counts, two string-to-integer dictionaries that start empty
 * rather than null, and a DataSource string; it computes nothing itself, so callers fill every
 * value.
 */
using System.Collections.Generic;
using LorroNo.Model;
using LorroNo.Repo;

namespace LorroNo.Services
{
    /// <summary>
    /// 配置统计信息
    /// </summary>
    public class ConfigurationStatistics
    {
        public int TotalConfigurations { get; set; }
        public int EnableConfigurations { get; set; }
        public int PrivateConfigurations { get; set; }
        public Dictionary<string, int> PrinterGroups { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> PrintTypeGroups { get; set; } = new Dictionary<string, int>();
        public string DataSource { get; set; }
    }
}
