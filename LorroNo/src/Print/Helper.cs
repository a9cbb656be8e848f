/*
 * Compares locally enabled printer settings against the paper configurations on the server, and
 * offers to create the ones the server lacks. Each enabled setting that has a paper size is
 * checked with a paper price request. Settings whose status comes back as -11012 are collected and
 * deduplicated by paper size and print type. If any were collected, a confirmation dialog runs on
 * the WPF UI thread. On confirmation, all entries are sent to the server in one create call for
 * the given shop, and a success or failure popup follows. Any exception anywhere in the process is
 * swallowed, so the method never reports an error to its caller.
 */
using LorroNo.Model;
using LorroNo.Services;
using System.Windows;

namespace LorroNo.Print
{
    /// <summary>
    /// 打印机管理助手
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// A single service instance, shared by all calls, supplies the local printer settings.
        /// </summary>
        private static readonly PrinterConfigService _configService = new PrinterConfigService();

        /// <summary>
        /// 检查本地已启用的纸张在服务器是否已配置，缺失时提示并可自动在服务器创建
        /// </summary>
        public static void SyncPaperToServer(int shopid)
        {
            try
            {
                var setList = _configService.GetAllPrinterSettings();
                var missingPapers = new System.Collections.Generic.List<CreatePaperParams>();
                // Holds keys of the form PaperSize_PrintType. For example, two printers both
                // enabling A4 with print type 0 give one key, A4_0, so only one create entry is
                // made.
                var addedKeys = new System.Collections.Generic.HashSet<string>(); // 防重检查

                var missingDisplayNames = new System.Collections.Generic.List<string>();
                foreach (var set in setList)
                {
                    if (set != null && !string.IsNullOrEmpty(set.PaperSize) && set.Enable)
                    {
                        string configKey = string.Format("{0}_{1}", set.PaperSize, set.PrintType);
                        // A key is recorded only when the check returns -11012. A later setting
                        // with the same key whose earlier check returned another status is
                        // therefore checked again.
                        if (!addedKeys.Contains(configKey))
                        {
                            int checkStatus;
                            string checkMsg;
                            // Only the status is used here. The message returned through checkMsg
                            // is ignored.
                            WebApi.GetPaperPrice(1, 1, set.PaperSize, false, false, set.PrintType, out checkStatus, out checkMsg);
                            if (checkStatus == -11012)
                            {
                                addedKeys.Add(configKey);
                                // Print types 0, 1 and 2 get their own labels. Any other value,
                                // including negative ones, falls through to the scan label.
                                string typeName = set.PrintType == 0 ? "文档打印" : (set.PrintType == 1 ? "图片打印" : (set.PrintType == 2 ? "证件照打印" : "扫描打印"));
                                missingDisplayNames.Add($"【{set.PaperSize} - {typeName}】");

                                // is_color is true only when SupportsColor is 0 or 1. Any other
                                // value sends false.
                                bool is_color = (set.SupportsColor == 0 || set.SupportsColor == 1);
                                bool is_double = set.CanDuplex;
                                
                                missingPapers.Add(new CreatePaperParams
                                {
                                    paperName = set.PaperSize,
                                    is_color = is_color,
                                    is_double = is_double,
                                    printType = set.PrintType
                                });
                            }
                        }
                    }
                }

                if (missingPapers.Count > 0)
                {
                    // WPF windows must be created on the UI thread. Invoke is synchronous, so the
                    // calling thread waits until the user has finished with the dialogs.
                    // Exceptions thrown inside the delegate reach the outer catch.
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        string msg = $"⚠️ 检测到以下本地已启用的纸张在管理后台未配置，客户将无法选择此纸张下单：\n\n{string.Join("\n", missingDisplayNames)}\n\n是否立即在后台自动创建这些纸张记录？\n（创建后请务必前往管理后台设置实际价格！）";
                        var dialog = new LorroNo.PopWindow("后台缺失配置警告",
                            LorroNo.PopInputType.TextBlock,
                            "立即创建", "暂不处理")
                        { PopViewModel = { Value = msg } };
                        dialog.ShowDialog();
                        // DialogResult is nullable. Closing the dialog any way other than the
                        // confirm button leaves it false or null, and nothing is created.
                        if (dialog.DialogResult == true)
                        {
                            // Every missing entry goes in one request. The result only selects
                            // which popup is shown, and nothing is retried.
                            bool ok = WebApi.CreatePaper(shopid, missingPapers);
                            if (ok)
                            {
                                new LorroNo.PopWindow("自动建档成功",
                            LorroNo.PopInputType.TextBlock, "确定", "关闭")
                            { PopViewModel = { Value = "✅ 纸张自动创建成功！\n\n请立刻前往管理后台【设置】->【纸张设置】\n为这些纸张补充实际价格及能力限制，\n否则小程序端价格将显示为默认价格！" } }.ShowDialog();
                            }
                            else
                            {
                                new LorroNo.PopWindow("操作失败",
                            LorroNo.PopInputType.TextBlock, "确定", "取消")
                            { PopViewModel = { Value = "❌ 自动创建失败，请稍后重试或手动登录后台添加。" } }.ShowDialog();
                            }
                        }
                    }));
                }
            }
            catch (System.Exception) { }
        }
    }
}
