/*
 * Every three seconds a background thread reads Win32_Printer data from WMI for all printers and
 * takes a snapshot of local print queues by name. For each enabled printer in the configuration,
 * ResolveState turns those two sources into one status code and a reason text, using a fixed order
 * of checks. The results overwrite two concurrent dictionaries, keyed without regard to case,
 * which other threads read through GetPrinterStatus and TryGetStatus. Each change of state is
 * logged once. After every pass, mailNotify sends an alert through WebApi when any printer is in
 * an alert status: once at once, then about once an hour while the alert lasts.
 */
using LorroNo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Printing;
using System.Threading;

namespace LorroNo.Print
{
    /// <summary>
    /// 打印机状态监控
    ///
    /// 采集方式（多数据源交叉校验，让配置的每一台打印机的状态都能稳定地采集到）：
    /// 1) Win32 打印队列 PrintQueue.QueueStatus（Offline / PaperOut / NoToner /
    ///    DoorOpen / OutputBinFull / Error ...）；
    /// 2) WMI Win32_Printer：PrinterStatus（1‑其他 2‑未知 3‑空闲 4‑打印中 5‑预热中
    ///    6‑停止打印 7‑脱机） + DetectedErrorState + WorkOffline；
    ///    —— 按打印机名称（忽略大小写）与配置中的打印机匹配；
    ///    —— 打印机处于安静/待机状态、驱动不细分时，QueueStatus 可能给不出原因，
    ///       此时以 WMI 信息为准。
    /// 3) 结合打印队列中的作业数，给出最终的状态描述。
    ///
    /// 采集出的状态会覆盖写入 <see cref="PrinterStatus"/>（按打印机名称区分），
    /// 同时在状态发生变化时写日志，并填入 <see cref="PrinterStatusDetail"/>
    /// 供界面展示具体原因。
    ///
    /// 状态码说明：
    ///   0  状态获取中（尚未采集到状态，常见于刚启动、刚切换左侧打印机时）
    ///   1  打印机异常（驱动上报但未细分，或需要人工介入）
    ///   2  状态未知（采集到了状态但无法判定具体原因）
    ///   3  准备就绪
    ///   4  正在打印
    ///   5  正在预热
    ///   6  停止/暂停打印（可能是手动暂停，也可能被作业中断）
    ///   7  打印机脱机（脱机/无电源/USB 断开）
    ///  -16 缺纸或卡纸（需要用户介入：加纸或清除卡纸）
    /// </summary>
    public class PrinterMonitor
    {
        // == 状态码 ==========================================================
        /// <summary>状态获取中（刚启动 / 未采集到状态 / 配置中的打印机在系统中不存在）</summary>
        public const int StatusUncollected = 0;
        /// <summary>打印机异常（驱动上报但未细分）</summary>
        public const int StatusOther = 1;
        /// <summary>状态未知（采集到了状态但无法判定具体原因）</summary>
        public const int StatusUnknown = 2;
        /// <summary>准备就绪</summary>
        public const int StatusReady = 3;
        /// <summary>正在打印</summary>
        public const int StatusPrinting = 4;
        /// <summary>正在预热</summary>
        public const int StatusWarmingUp = 5;
        /// <summary>停止/暂停打印</summary>
        public const int StatusStopped = 6;
        /// <summary>打印机脱机</summary>
        public const int StatusOffline = 7;
        /// <summary>缺纸或卡纸</summary>
        public const int StatusPaperIssue = -16;

        /// <summary>打印机名称 -> 状态码（并发安全，避免与监控线程/界面线程产生竞争）</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> PrinterStatus = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>打印机名称 -> 状态详细描述（原因），界面与日志使用（并发安全）</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> PrinterStatusDetail = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>记录上一次打印的状态，用于状态变化时写日志（避免每次采集都刷日志）</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> LastLoggedState = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the thread from the most recent run() call so stop() can reach it.
        /// </summary>
        private static Thread PrinterMonitorThread;
        /// <summary>
        /// Counts roughly elapsed milliseconds, adding 3000 per pass whether or not a mail was
        /// sent; it is reset to 0 on each send.
        /// </summary>
        private static int mailTimeCounter = 0;
        /// <summary>
        /// Counts mails sent since the current alert period began; 0 means the next alert is mailed
        /// at once.
        /// </summary>
        private static int mailSendTimes = 0;
        /// <summary>
        /// The config service is built on the first pass that needs it.
        /// </summary>
        private static readonly Lazy<PrinterConfigService> _configService = new Lazy<PrinterConfigService>(() => new PrinterConfigService());
        /// <summary>获取打印机状态（名称 -> 状态码）</summary>
        public static IDictionary<string, int> GetPrinterStatus()
        {
            // Returns the live dictionary, not a copy, so callers see later updates.
            return PrinterStatus;
        }

        /// <summary>判断某台打印机是否已经有采集到的状态</summary>
        public static bool TryGetStatus(string printerName, out int status)
        {
            // The lookup ignores case. A missing or empty name, or a printer not yet written by
            // the monitor, gives false with StatusUncollected.
            if (!string.IsNullOrEmpty(printerName) && PrinterStatus.TryGetValue(printerName, out status))
            {
                return true;
            }
            status = StatusUncollected;
            return false;
        }

        /// <summary>
        /// 判断某个状态是否允许继续发起打印（业务层用）
        /// 这里把“允许继续打印”的状态单独抽成一个判断方法，方便上层业务统一调用，
        /// 不必到处重复写 if (status == 3 || status == 2 || ...) 这种散落的判断。
        /// 说明：状态获取中(0) / 准备就绪(3) / 状态未知(2) / 正在打印(4) / 正在预热(5) / 已暂停(6)，
        ///       都属于可以自动发起打印的状态；
        ///       打印机异常(1) / 脱机(7) / 缺纸卡纸(-16) 属于需要用户介入的不可打印状态。
        /// </summary>
        public static bool IsUsableStatus(int status)
        {
            // StatusUncollected counts as usable, so a printer that has no status yet, or is
            // missing from the system, does not block printing.
            return status == StatusUncollected
                || status == StatusReady
                || status == StatusUnknown
                || status == StatusPrinting
                || status == StatusWarmingUp
                || status == StatusStopped;
        }

        /// <summary>
        /// 判断某个状态是否需要提醒用户（打印异常告警 / 自动通知）：
        /// 所有不可打印的状态（异常/脱机/缺纸卡纸等）都会被提醒到用户，状态获取中不提醒。
        /// </summary>
        public static bool IsAlertStatus(int status)
        {
            // Alert statuses are 1, 7, -16 and any code outside the known set; 0 never alerts.
            return status != StatusUncollected && !IsUsableStatus(status);
        }

        /// <summary>获取某台打印机的状态（中文）</summary>
        public static string GetPrinterStatus(string printerName)
        {
            int status;
            if (!TryGetStatus(printerName, out status))
            {
                // 能到这里说明配置中的打印机名称在系统里找不到对应的打印机。
                // 常见原因：① 驱动名称与配置不一致；② 打印机没有启用（监控只用系统中已启用的打印机）；
                // ③ 打印机被停用/拔掉。给一个明确的说明，而不是笼统的“状态获取中”。
                return "未采集到状态（请确认该打印机已启用，且名称与系统一致）";
            }
            string detail;
            // The detail text from ResolveState is preferred; the generic text is used only if the
            // detail is empty.
            if (PrinterStatusDetail.TryGetValue(printerName, out detail) && !string.IsNullOrEmpty(detail))
            {
                return detail;
            }
            return GetStatusStr(status);
        }

        /// <summary>根据状态码获取中文描述（不带具体原因）</summary>
        public static string GetStatusStr(int status)
        {
            switch (status)
            {
                case StatusUncollected:
                    return "状态获取中（请稍后重试）";
                case StatusOther:
                    return "打印机上报异常（驱动未细分，请查看打印机面板提示）";
                case StatusUnknown:
                    return "状态未知（请稍后重试）";
                case StatusReady:
                    return "准备就绪";
                case StatusPrinting:
                    return "正在打印";
                case StatusWarmingUp:
                    return "正在预热（请稍候）";
                case StatusStopped:
                    return "已暂停/已停止（请在打印机面板恢复）";
                case StatusOffline:
                    return "打印机脱机（请检查电源/网络/USB连接）";
                case StatusPaperIssue:
                    return "缺纸或卡纸（请加纸或清除卡纸）";
                default:
                    // Unknown codes are shown with the number itself.
                    return string.Format("未识别的状态（代码 {0}，请把该代码反馈给技术支持）", status);
            }
        }

        /// <summary>停止监控线程</summary>
        public static void stop()
        {
            // Only a started thread that is still running is aborted.
            if (PrinterMonitorThread != null && PrinterMonitorThread.IsAlive) PrinterMonitorThread.Abort();
        }

        /// <summary>
        /// 启动打印机监控线程
        ///
        /// 每 3 秒采集一次（多数据源），写入 <see cref="PrinterStatus"/> 与
        /// <see cref="PrinterStatusDetail"/>，状态变化时写日志。
        /// 同时调用 <see cref="mailNotify"/> 做异常邮件通知。
        /// </summary>
        public static void run()
        {
            // Each call starts a new thread and replaces the stored reference, so stop() only
            // reaches the latest one.
            PrinterMonitorThread = new Thread(delegate ()
            {
                while (true)
                {
                    // The sleep comes first, so the first status appears about three seconds after
                    // start.
                    Thread.Sleep(3000);
                    try
                    {
                        // ---------- 1. 采集 WMI 信息（打印机状态 + 脱机/故障标记） ----------
                        IDictionary<string, WmiPrinterInfo> wmiInfos = SearchPrinterStatus();

                        // ---------- 2. 获取系统中的 Win32 打印队列 ----------
                        // 每个循环先取一次快照按名称索引，避免对每个打印机都新建 LocalPrintServer 造成句柄/内存泄漏。
                        List<INIPrinterSetting> printers = _configService.Value.GetEnablePrinterSettings();
                        // The map ignores case so configured names match queue names in any case;
                        // the first queue with a given name wins.
                        Dictionary<string, PrintQueue> queueMap = new Dictionary<string, PrintQueue>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            using (LocalPrintServer printServer = new LocalPrintServer())
                            {
                                foreach (PrintQueue queue in printServer.GetPrintQueues())
                                {
                                    if (queue == null || string.IsNullOrEmpty(queue.Name) || queueMap.ContainsKey(queue.Name))
                                    {
                                        continue;
                                    }
                                    queueMap[queue.Name] = queue;
                                }

                                foreach (INIPrinterSetting printer in printers)
                                {
                                    string printerName = printer.PrinterName;
                                    if (string.IsNullOrEmpty(printerName))
                                    {
                                        continue;
                                    }

                                    WmiPrinterInfo wmi = null;
                                    // A printer WMI did not report stays null here; ResolveState
                                    // handles that.
                                    wmiInfos.TryGetValue(printerName, out wmi);

                                    PrintQueue queue = null;
                                    queueMap.TryGetValue(printerName, out queue);

                                    PrinterState resolved = ResolveState(printerName, wmi, queue);

                                    // Status and detail are overwritten on every pass. Nothing
                                    // here removes an entry, so a printer dropped from the
                                    // configuration keeps its last values, and mailNotify still
                                    // sees them.
                                    PrinterStatus[printerName] = resolved.Code;
                                    PrinterStatusDetail[printerName] = resolved.Text;

                                    LogStateIfChanged(printerName, resolved);
                                }

                                // Queues are disposed only after every printer is resolved,
                                // because ResolveState calls Refresh on them.
                                foreach (PrintQueue queue in queueMap.Values)
                                {
                                    queue.Dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // If collection fails, statuses from earlier passes stay as they were.
                            App.Logger.Error("打印机状态采集失败", ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logger.Error(ex);
                    }

                    // 邮件通知
                    mailNotify();
                }
            });
            // As a background thread it does not keep the process alive.
            PrinterMonitorThread.IsBackground = true;
            PrinterMonitorThread.Start();
        }

        /// <summary>
        /// 邮件通知（异常打印机提醒）
        /// </summary>
        private static void mailNotify()
        {
            try
            {
                // Takes a snapshot of alerting printers from the shared dictionary.
                List<KeyValuePair<string, int>> errorPrinters = PrinterStatus.Where(a => IsAlertStatus(a.Value)).ToList();
                if (errorPrinters.Count == 0)
                {
                    // With no alerts the send count resets, so the next alert is mailed at once.
                    mailSendTimes = 0;
                }
                else if (mailSendTimes == 0 || mailTimeCounter >= 3600000)
                {
                    if (errorPrinters.Count > 0)
                    {
                        mailSendTimes++;
                        mailTimeCounter = 0;
                        string mailContent = "\r\n";
                        foreach (KeyValuePair<string, int> item in errorPrinters)
                        {
                            // GetPrinterStatus adds the detailed reason from ResolveState to each
                            // line.
                            mailContent += "打印机名称：" + item.Key + "，异常状态：" + GetPrinterStatus(item.Key) + "\r\n";
                        }
                        mailContent += "请及时处理！";
                        // The recipient comes from the NotifyEmailAddress setting.
                        WebApi.SendNotify(AppSettingHelper.GetSettingString("NotifyEmailAddress"), "打印机异常提醒", mailContent);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Logger.Error("【邮件发送失败】" + ex.Message, ex);
            }
            finally
            {
                // Runs even after an exception. 3600000 / 3000 = 1200 passes between repeat mails,
                // which is at least an hour since each pass also sleeps three seconds.
                mailTimeCounter += 3000;
            }
        }

        /// <summary>
        /// 通过 WMI 读取系统中所有打印机的状态信息（按打印机名称索引）
        /// ManagementObjectSearcher 与其内部 ManagementObjectCollection 持有非托管资源，
        /// 这里全部包裹 using，避免累积造成内存/句柄泄漏。
        /// </summary>
        private static IDictionary<string, WmiPrinterInfo> SearchPrinterStatus()
        {
            // Names are compared ignoring case; the first printer of each name wins.
            Dictionary<string, WmiPrinterInfo> result = new Dictionary<string, WmiPrinterInfo>(StringComparer.OrdinalIgnoreCase);

            // Only the four properties used below are queried.
            string queryString = "SELECT Name, PrinterStatus, DetectedErrorState, WorkOffline FROM Win32_Printer";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString))
            using (ManagementObjectCollection printerCollections = searcher.Get())
            {
                foreach (ManagementObject obj in printerCollections)
                {
                    try
                    {
                        string name = GetPropertyString(obj, "Name");
                        if (string.IsNullOrEmpty(name) || result.ContainsKey(name))
                        {
                            continue;
                        }

                        WmiPrinterInfo info = new WmiPrinterInfo();
                        info.Name = name;
                        // A missing or non-numeric value becomes -1, which matches no status code.
                        // DetectedErrorState falls back to 0, which none of the checks in
                        // ResolveState tests for.
                        info.PrinterStatus = GetPropertyInt(obj, "PrinterStatus", -1);
                        info.DetectedErrorState = GetPropertyInt(obj, "DetectedErrorState", 0);
                        // A boolean property turns into the string "True" or "False", so only a
                        // true value sets WorkOffline.
                        info.WorkOffline = string.Equals(GetPropertyString(obj, "WorkOffline"), "True", StringComparison.OrdinalIgnoreCase);

                        result[name] = info;
                    }
                    catch (Exception ex)
                    {
                        // 单台打印机的 WMI 属性读取失败不应该影响其它打印机
                        App.Logger.Warn("读取 WMI 打印机状态失败：" + ex.Message);
                    }
                }
            }
            return result;
        }

        private static string GetPropertyString(ManagementObject obj, string propertyName)
        {
            try
            {
                // Any failure while reading the property gives null instead of an exception.
                object value = obj.Properties[propertyName] == null ? null : obj.Properties[propertyName].Value;
                return value == null ? null : value.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static int GetPropertyInt(ManagementObject obj, string propertyName, int defaultValue)
        {
            int parsed;
            // Null or non-numeric text returns the default.
            if (int.TryParse(GetPropertyString(obj, propertyName), out parsed))
            {
                return parsed;
            }
            return defaultValue;
        }

        /// <summary>
        /// 核心：把多个数据源的信息交叉校验后，判定一个确定的状态 + 可读的原因。
        /// 优先级从上到下：脱机 → 缺纸/卡纸 → 需介入（墨粉/机盖/出纸口/内存/维修）→
        /// 暂停/错误/中断 → 打印中 → 预热中 → 缺墨/纸不足等可用告警 → 手动送纸 →
        /// 报告不可用 → 就绪（各种待机/省电/等待状态）→ 异常 → 未找到 → 未知。
        ///
        /// 这样做的效果：只要打印机本身（或它的驱动）返回了任何一个真实的状态源，
        /// 上层就能拿到确定的状态码与原因描述，而不是只有一个粗糙的 1/2。
        /// </summary>
        private static PrinterState ResolveState(string printerName, WmiPrinterInfo wmi, PrintQueue queue)
        {
            // With no queue, the flags stay None and the job count stays 0.
            int queueStatusRaw = (int)PrintQueueStatus.None;
            int jobCount = 0;
            bool hasQueue = queue != null;
            bool queueStatusRead = false;

            if (hasQueue)
            {
                try
                {
                    queue.Refresh();
                    queueStatusRaw = (int)queue.QueueStatus;
                    queueStatusRead = true;
                }
                catch (Exception ex)
                {
                    // 打印队列句柄失效（设备被拔掉/服务重启等）时 Refresh 会抛异常，标记为不可用
                    App.Logger.Warn("读取打印队列 " + printerName + " 状态失败：" + ex.Message);
                    // If Refresh fails, the queue flags are not used in any check below, even
                    // though the job count is still read.
                    hasQueue = false;
                }

                try
                {
                    // Reading NumberOfJobs can throw too; it then falls back to 0.
                    jobCount = queue.NumberOfJobs;
                }
                catch
                {
                    jobCount = 0;
                }
            }

            PrintQueueStatus qs = (PrintQueueStatus)queueStatusRaw;

            // Without WMI the status is -1. WMI values are compared directly with the Status
            // constants, which relies on WMI codes 1 and 3 to 7 having the same numbers as those
            // constants.
            int wmiStatus = wmi == null ? -1 : wmi.PrinterStatus;
            int detected = wmi == null ? 0 : wmi.DetectedErrorState;
            bool wmiOffline = wmi != null && wmi.WorkOffline;

            // Every result carries the same raw text, used in logs and in some reasons.
            string raw = BuildRawDescription(hasQueue, queueStatusRead, queueStatusRaw, jobCount, wmi);

            // ----------------------------------------------------------------
            // ① 脱机（WorkOffline / DetectedErrorState=9 / PrinterStatus=7 / Queue.Offline）
            // ----------------------------------------------------------------
            if (hasQueue && Has(qs, PrintQueueStatus.Offline))
            {
                // The first match returns, and within each group the queue flag is checked before
                // WMI. For example, flags Paused plus PaperOut with WMI status 3 give -16, because
                // paper is checked before pause.
                return new PrinterState(StatusOffline, "打印机脱机（请在“设备和打印机”中取消“脱机使用打印机”）", raw);
            }
            if (wmiOffline)
            {
                return new PrinterState(StatusOffline, "打印机脱机（系统标记为脱机，请检查电源/网络/USB）", raw);
            }
            if (detected == 9)
            {
                return new PrinterState(StatusOffline, "打印机脱机（驱动报告离线，请检查电源/连接）", raw);
            }
            if (wmiStatus == StatusOffline)
            {
                return new PrinterState(StatusOffline, "打印机脱机（系统报告脱机，请检查电源/网络/USB）", raw);
            }

            // ----------------------------------------------------------------
            // ② 缺纸 / 卡纸
            // ----------------------------------------------------------------
            if (hasQueue && (Has(qs, PrintQueueStatus.PaperOut) || Has(qs, PrintQueueStatus.PaperJam) || Has(qs, PrintQueueStatus.PaperProblem)))
            {
                return new PrinterState(StatusPaperIssue, "缺纸或卡纸（请加纸或清除卡纸）", raw);
            }
            if (detected == 4 || detected == 8 || detected == 12)
            {
                return new PrinterState(StatusPaperIssue, "缺纸或卡纸（驱动报告纸张问题，请检查纸盒）", raw);
            }

            // ----------------------------------------------------------------
            // ③ 其它需要人工介入的问题（无墨粉 / 机盖未关 / 出纸口满 / 内存不足 / 维修）
            // ----------------------------------------------------------------
            if (hasQueue && Has(qs, PrintQueueStatus.NoToner))
            {
                return new PrinterState(StatusOther, "无墨粉/墨水（请更换硒鼓或墨盒后再试）", raw);
            }
            if (detected == 6)
            {
                return new PrinterState(StatusOther, "无墨粉/墨水（请更换硒鼓或墨盒后再试）", raw);
            }
            if (hasQueue && Has(qs, PrintQueueStatus.DoorOpen))
            {
                return new PrinterState(StatusOther, "机盖未关闭（请关好机盖/门后再试）", raw);
            }
            if (detected == 7)
            {
                return new PrinterState(StatusOther, "机盖未关闭（请关好机盖/门后再试）", raw);
            }
            if (hasQueue && Has(qs, PrintQueueStatus.OutputBinFull))
            {
                return new PrinterState(StatusOther, "出纸口已满（请取走已打印纸张）", raw);
            }
            if (detected == 11)
            {
                return new PrinterState(StatusOther, "出纸口已满（请取走已打印纸张）", raw);
            }
            if (hasQueue && Has(qs, PrintQueueStatus.OutOfMemory))
            {
                return new PrinterState(StatusOther, "打印机内存不足（请重启打印机）", raw);
            }
            if (detected == 10)
            {
                return new PrinterState(StatusOther, "打印机请求维修（请查看面板错误代码并联系维修）", raw);
            }

            // ----------------------------------------------------------------
            // ④ 暂停 / 错误 / 等待人工介入（PagePunt / Error / UserIntervention / PendingDeletion）
            //    —— 这些状态意味着打印被中断或队列出错，不能再当成“准备就绪”。
            // ----------------------------------------------------------------
            if (hasQueue && (Has(qs, PrintQueueStatus.Paused)
                || Has(qs, PrintQueueStatus.UserIntervention)
                || Has(qs, PrintQueueStatus.Error)
                || Has(qs, PrintQueueStatus.PagePunt)
                || Has(qs, PrintQueueStatus.PendingDeletion)))
            {
                // These flags map to StatusStopped, which IsUsableStatus accepts, so they raise no
                // alert.
                return new PrinterState(StatusStopped, "已暂停/已停止（请在打印机面板或打印队列中恢复）", raw);
            }
            if (wmiStatus == StatusStopped)
            {
                return new PrinterState(StatusStopped, "已暂停/已停止（请在打印机面板恢复）", raw);
            }

            // ----------------------------------------------------------------
            // ⑤ 正在打印（有作业且处于打印状态）
            // ----------------------------------------------------------------
            if (hasQueue && jobCount > 0 && (Has(qs, PrintQueueStatus.Printing) || Has(qs, PrintQueueStatus.Processing) || Has(qs, PrintQueueStatus.IOActive) || Has(qs, PrintQueueStatus.Busy)))
            {
                return new PrinterState(StatusPrinting, "正在打印", raw);
            }
            if (wmiStatus == StatusPrinting)
            {
                return new PrinterState(StatusPrinting, "正在打印", raw);
            }

            // ----------------------------------------------------------------
            // ⑥ 预热中
            // ----------------------------------------------------------------
            if (hasQueue && (Has(qs, PrintQueueStatus.WarmingUp) || Has(qs, PrintQueueStatus.Initializing)))
            {
                return new PrinterState(StatusWarmingUp, "正在预热（请稍候）", raw);
            }
            if (wmiStatus == StatusWarmingUp)
            {
                return new PrinterState(StatusWarmingUp, "正在预热（请稍候）", raw);
            }

            // ----------------------------------------------------------------
            // ⑦ 可用但有告警（墨粉不足 / 纸张不足 / 需手动送纸 / 驱动报告不可用）
            // ----------------------------------------------------------------
            if (hasQueue && Has(qs, PrintQueueStatus.TonerLow))
            {
                return new PrinterState(StatusReady, "准备就绪（墨粉/墨水不足，请及时更换）", raw);
            }
            if (detected == 5)
            {
                return new PrinterState(StatusReady, "准备就绪（墨粉/墨水不足，请及时更换）", raw);
            }
            if (detected == 3)
            {
                return new PrinterState(StatusReady, "准备就绪（纸张不足，请及时加纸）", raw);
            }
            if (hasQueue && Has(qs, PrintQueueStatus.ManualFeed))
            {
                // ManualFeed maps to StatusStopped. Because it comes after the low-toner checks,
                // TonerLow plus ManualFeed reports Ready with the toner text.
                return new PrinterState(StatusStopped, "需要手动送纸（请从手动进纸口放纸）", raw);
            }
            if (hasQueue && Has(qs, PrintQueueStatus.NotAvailable))
            {
                // NotAvailable gives StatusUnknown, which counts as usable.
                return new PrinterState(StatusUnknown, "驱动报告打印机不可用（请检查连接/驱动）", raw);
            }

            // ----------------------------------------------------------------
            // ⑧ 就绪（各种空闲/省电/等待状态）
            // ----------------------------------------------------------------
            if (hasQueue && (qs == PrintQueueStatus.None || Has(qs, PrintQueueStatus.PowerSave) || Has(qs, PrintQueueStatus.Waiting)))
            {
                // qs equals None only when no flag is set. If Refresh failed, hasQueue is false
                // and only the WMI check applies.
                return new PrinterState(StatusReady, "准备就绪", raw);
            }
            if (wmiStatus == StatusReady)
            {
                return new PrinterState(StatusReady, "准备就绪", raw);
            }

            // ----------------------------------------------------------------
            // ⑨ 具体的异常兜底（驱动未细分 / 状态未知）
            // ----------------------------------------------------------------
            if (wmiStatus == StatusOther)
            {
                // Reached only when WMI reports 1 and no earlier check matched.
                return new PrinterState(StatusOther, "打印机上报异常（驱动未细分，" + raw + "）", raw);
            }

            // 完全没有任何状态数据：同时没找到打印队列、WMI 也没匹配到任何打印机
            // → 该名称在系统里不存在（最常见：配置中的 PrinterName 与 Windows 里登记的不一致）
            if (wmi == null && !hasQueue)
            {
                // Neither source knows this name, so it stays StatusUncollected and printing is
                // still allowed.
                return new PrinterState(StatusUncollected, "状态获取中（系统中未找到名为“" + printerName + "”的打印机，请核对配置名称与驱动名称是否一致）", raw);
            }

            // Anything else ends here, for example a queue with only unlisted flags and a WMI
            // status of 2 or -1.
            return new PrinterState(StatusUnknown, "状态未知（" + raw + "）", raw);
        }

        private static bool Has(PrintQueueStatus status, PrintQueueStatus flag)
        {
            // True only when every bit of flag is set in status.
            return (status & flag) == flag;
        }

        /// <summary>把采集到的原始值拼成一段可读的原因描述，写入日志方便排查</summary>
        private static string BuildRawDescription(bool hasQueue, bool queueStatusRead, int queueStatusRaw, int jobCount, WmiPrinterInfo wmi)
        {
            string queuePart;
            if (!hasQueue)
            {
                queuePart = "QueueStatus=未找到打印队列";
            }
            else if (!queueStatusRead)
            {
                queuePart = "QueueStatus=读取失败";
            }
            else
            {
                // The flags appear both as hex and as PrintQueueStatus flag names.
                queuePart = string.Format("QueueStatus=0x{0:X}（{1}），作业数={2}", queueStatusRaw, (PrintQueueStatus)queueStatusRaw, jobCount);
            }

            string wmiPart = wmi == null ? "WMI=未匹配到打印机" : string.Format("WMI.PrinterStatus={0}，WMI.DetectedErrorState={1}，WorkOffline={2}", wmi.PrinterStatus, wmi.DetectedErrorState, wmi.WorkOffline);

            return queuePart + "；" + wmiPart;
        }

        /// <summary>仅在状态发生变化时写日志，避免每 3 秒刷一次相同的日志</summary>
        private static void LogStateIfChanged(string printerName, PrinterState state)
        {
            // Code and text together make the key, so a change in the text alone is also logged.
            string current = state.Code + "|" + state.Text;
            string previous;
            if (LastLoggedState.TryGetValue(printerName, out previous) && previous == current)
            {
                return;
            }

            LastLoggedState[printerName] = current;

            string message = string.Format("[打印机状态] {0} => {1}（{2}）；原始数据：{3}", printerName, state.Code, state.Text, state.Raw);
            // Alert codes are logged as warnings, all others as info.
            if (IsAlertStatus(state.Code))
            {
                App.Logger.Warn(message);
            }
            else
            {
                App.Logger.Info(message);
            }
        }

        /// <summary>获取指定名称的打印队列（LocalPrintServer 持有非托管资源，包裹 using）</summary>
        public static PrintQueue GetPrinterQueue(string printerName)
        {
            // Names are compared exactly. Enumeration stops with null at the first null entry, and
            // the server is disposed when the method returns.
            using (LocalPrintServer printServer = new LocalPrintServer())
            {
                PrintQueueCollection printQueues = printServer.GetPrintQueues();
                if (printQueues == null) { return null; }

                foreach (PrintQueue q in printQueues)
                {
                    if (q == null) { return null; }
                    if (q.Name == printerName)
                    {
                        return q;
                    }
                }

                return null;
            }
        }

        /// <summary>WMI 返回的打印机原始数据</summary>
        private sealed class WmiPrinterInfo
        {
            public string Name;
            /// <summary>
            /// Holds -1 when WMI gave no usable value.
            /// </summary>
            public int PrinterStatus;
            public int DetectedErrorState;
            public bool WorkOffline;
        }

        /// <summary>一次采集得到的状态结论</summary>
        private sealed class PrinterState
        {
            /// <summary>
            /// Values are set once here and cannot change afterwards.
            /// </summary>
            public PrinterState(int code, string text, string raw)
            {
                Code = code;
                Text = text;
                Raw = raw;
            }

            /// <summary>
            /// One of the Status constants of PrinterMonitor.
            /// </summary>
            public int Code { get; private set; }
            public string Text { get; private set; }
            public string Raw { get; private set; }
        }
    }
}
