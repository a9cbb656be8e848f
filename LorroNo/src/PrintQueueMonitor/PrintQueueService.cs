/*
 * Watches the spooler queue of every enabled printer on a background thread and turns each new job
 * into a pay-before-print order. The watch thread waits on per-printer change handles, compares
 * each queue with its last snapshot and raises PrintJobStatusChanged. The static handler pauses
 * new jobs, then RequestPayment waits for spooling, prices the job and shows a PrintPayWindow on
 * the UI thread. PausedJobs is shared by all these threads, and FinishJob removes a key before
 * resuming or deleting, so each paused job is resumed or deleted at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using LorroNo.Print;
using LorroNo.PrintQueueMonitor.API.PrintSpool;
using LorroNo.Services;
using Microsoft.Win32.SafeHandles;

namespace LorroNo.PrintQueueMonitor
{
    /// <summary>
    /// 电脑直接打印：监视已启用打印机的打印队列，新作业先暂停，按页数、份数、颜色、单双面和打印配置的纸张计价，
    /// 弹出付款二维码；顾客付款后继续打印，关闭或取消则删除作业。
    /// 手机扫码订单由 IndexPage 打印，事先登记过的文档名不拦截。
    /// </summary>
    public static class PrintQueueService
    {
        private static readonly ILog logger = App.GetLogger(typeof(PrintQueueService));
        /// <summary>
        /// Guards _stopEvent so concurrent start and stop calls see one consistent monitor state.
        /// </summary>
        private static readonly object MonitorLock = new object();
        /// <summary>手机扫码订单将要使用的文档名（同名文件可登记多次）</summary>
        private static readonly List<string> ExcludedDocuments = new List<string>();
        /// <summary>被本服务暂停、等待付款的作业，键为“打印机名|作业号”</summary>
        private static readonly ConcurrentDictionary<string, PausedJob> PausedJobs = new ConcurrentDictionary<string, PausedJob>();
        /// <summary>
        /// Non-null while monitoring is on. Stop sets the event and clears this field, while the
        /// watch thread keeps its own reference to the event.
        /// </summary>
        private static ManualResetEvent _stopEvent;

        /// <summary>监视中的打印队列里有作业加入、状态变化或被删除</summary>
        public static event PrintJobStatusChanged PrintJobStatusChanged;

        static PrintQueueService()
        {
            // Subscribing in the static constructor puts the interception first in the handler
            // list, ahead of any handler other code adds.
            PrintJobStatusChanged += InterceptNewJob;
        }

        /// <summary>开启了电脑直接打印时开始监视打印队列</summary>
        public static void StartQueueMonitor()
        {
            lock (MonitorLock)
            {
                // If the monitor is already running or the setting is off, nothing happens, so
                // repeated calls never start a second watch thread.
                if (_stopEvent != null || !INI.PCSelfPrintingEnable)
                {
                    return;
                }
                // The thread captures this local rather than the field, so it still sees its own
                // event set after Stop clears the field.
                ManualResetEvent stopEvent = _stopEvent = new ManualResetEvent(false);
                new Thread(() => Watch(stopEvent)) { IsBackground = true, Name = "PrintQueueMonitor" }.Start();
            }
            logger.Info("电脑直接打印：开始监视打印队列");
        }

        /// <summary>停止监视；仍被暂停等待付款的作业全部删除</summary>
        public static void StopQueueMonitor()
        {
            lock (MonitorLock)
            {
                if (_stopEvent == null)
                {
                    return;
                }
                // Signals handle 0 of the watch thread's WaitAny. That ends the loop and disposes
                // every queue handle.
                _stopEvent.Set();
                _stopEvent = null;
            }
            // 关闭付款窗口即删除它的作业，还在计价的作业直接删除
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Runs synchronously on the UI thread. Each window's Closed handler calls
                // FinishJob, which deletes the job unless the window had already recorded a
                // payment.
                foreach (PausedJob job in PausedJobs.Values.ToList())
                {
                    job.PayWindow?.Close();
                }
            });
            // Jobs still here had no window yet because they were waiting for spooling or pricing,
            // so they are deleted.
            foreach (string key in PausedJobs.Keys.ToList())
            {
                FinishJob(key, false, 0, 0);
            }
            logger.Info("电脑直接打印：停止监视打印队列");
        }

        /// <summary>按“电脑直接打印”的设置开启或停止监视</summary>
        public static void UpdatePCSelfPrintingEnable()
        {
            if (INI.PCSelfPrintingEnable)
            {
                StartQueueMonitor();
            }
            else
            {
                StopQueueMonitor();
            }
        }

        /// <summary>
        /// 登记手机扫码订单的一个文件，返回打印时要用的文档名；监视到这个文档名的作业时不拦截
        /// </summary>
        public static string AddExcludePrintMobileTask(string orderId, string fileName)
        {
            // For example, order 123 and file a.pdf give 123_a.pdf. The job must be printed under
            // exactly this name to match in InterceptNewJob.
            string documentName = orderId + "_" + fileName;
            // Locked because the watch thread removes entries from this list at the same time.
            lock (ExcludedDocuments)
            {
                // Names are not deduplicated: registering a name twice lets two jobs with that
                // name through, one per entry.
                ExcludedDocuments.Add(documentName);
            }
            return documentName;
        }

        /// <summary>
        /// Runs on the monitor thread. It opens one WatchedQueue per distinct enabled printer,
        /// skips printers that cannot be opened, and then blocks until the stop event or a queue's
        /// change handle fires.
        /// </summary>
        private static void Watch(ManualResetEvent stopEvent)
        {
            var queues = new List<WatchedQueue>();
            try
            {
                foreach (string printerName in new PrinterConfigService().GetEnablePrinterSettings().Select(s => s.PrinterName).Distinct())
                {
                    WatchedQueue queue = WatchedQueue.Open(printerName);
                    if (queue != null)
                    {
                        queues.Add(queue);
                    }
                }
                // Handle 0 is the stop event, so index i+1 belongs to queues[i]. When WaitAny
                // returns 0, the loop ends.
                WaitHandle[] handles = new WaitHandle[] { stopEvent }.Concat(queues.Select(q => q.Changed)).ToArray();
                int signaled;
                while ((signaled = WaitHandle.WaitAny(handles)) != 0)
                {
                    // For example, with two printers a signal at index 2 refreshes queues[1].
                    queues[signaled - 1].Refresh();
                }
            }
            catch (Exception ex)
            {
                // An exception ends the watch thread, and the finally block still releases every
                // queue that was opened.
                logger.Error("电脑直接打印：监视打印队列出错", ex);
            }
            finally
            {
                queues.ForEach(q => q.Dispose());
            }
        }

        /// <summary>新作业：不是手机扫码订单的就暂停并计价；已删除的作业：关闭它的付款窗口</summary>
        private static void InterceptNewJob(object sender, PrintJobChangeEventArgs e)
        {
            // Keys look like PrinterA|7, so equal job ids on different printers stay apart.
            string key = e.PrinterName + "|" + e.JobID;
            // The job leaves PausedJobs here, so when its window's Closed handler calls FinishJob
            // it finds no entry and does not resume or delete a job that is already gone.
            if ((e.JobStatus & PrintJobStatus.Deleted) != 0)
            {
                if (PausedJobs.TryRemove(key, out PausedJob removed) && removed.PayWindow != null)
                {
                    // This handler runs on the watch thread and the window belongs to the UI
                    // thread. BeginInvoke closes it there without blocking the watch loop.
                    removed.PayWindow.Dispatcher.BeginInvoke(new Action(removed.PayWindow.Close));
                }
                return;
            }
            // Status changes of jobs already known are ignored; only new jobs are intercepted.
            if (!e.IsNewJob)
            {
                return;
            }
            lock (ExcludedDocuments)
            {
                // Remove consumes one registration, so a matching name is let through once.
                if (ExcludedDocuments.Remove(e.JobName))
                {
                    logger.Info("手机扫码订单的打印作业，不拦截：" + e.JobName);
                    return;
                }
            }
            // The job is paused before it is recorded. If pausing fails, the job prints without
            // payment and is not tracked.
            if (!ControlJob(e.PrinterName, e.JobID, WinSpool.JOB_CONTROL_PAUSE))
            {
                logger.Warn("电脑直接打印：无法暂停作业 " + e.JobName + "（" + e.PrinterName + "）");
                return;
            }
            PausedJobs[key] = new PausedJob(e.PrinterName, e.JobID);
            logger.Info($"电脑直接打印：已暂停作业 {e.JobName}（{e.PrinterName} #{e.JobID}），等待付款");
            // Pricing waits for spooling and calls the web API, so it runs off the watch thread to
            // keep change notifications flowing.
            Task.Run(() => RequestPayment(key, e.JobName));
        }

        /// <summary>等作业写完后计价，取付款二维码并弹出付款窗口</summary>
        private static void RequestPayment(string key, string documentName)
        {
            try
            {
                // The entry may already be gone if the job was deleted between pausing and this
                // task starting.
                if (!PausedJobs.TryGetValue(key, out PausedJob paused))
                {
                    return;
                }
                // Page count and DEVMODE are read only after spooling finishes. On null (the job
                // left PausedJobs or the queue, or the queue could not be read), the method stops
                // without rejecting.
                JobInfo job = WaitUntilSpooled(key, paused);
                if (job == null)
                {
                    return;
                }
                // OrderByDescending on a bool puts true first, so a setting with PrintType 0 is
                // preferred; otherwise the first other enabled setting for this printer is used.
                INIPrinterSetting config = new PrinterConfigService().GetEnablePrinterSettings()
                    .Where(s => s.PrinterName == paused.PrinterName)
                    .OrderByDescending(s => s.PrintType == 0)
                    .FirstOrDefault();
                if (config == null)
                {
                    Reject(key, documentName, "该打印机没有启用的打印配置");
                    return;
                }
                // SupportsColor 1 always prices colour, 2 follows the job's DEVMODE, and any other
                // value prices as mono. Duplex counts only when the configuration allows it.
                bool isColor = config.SupportsColor == 1 || (config.SupportsColor == 2 && job.IsColor);
                bool isDouble = config.CanDuplex && job.IsDuplex;
                float price = WebApi.GetPaperPrice(job.TotalPages, job.Copies, config.PaperSize, isColor, isDouble, config.PrintType, out int code, out string message);
                // Any code other than 0 is treated as a failed price lookup, and the job is
                // deleted.
                if (code != 0)
                {
                    Reject(key, documentName, "无法获取打印价格：" + message);
                    return;
                }
                PrintPayQrCodeResult payCode = WebApi.GetPrintPayQrCode(new List<PrintPayQrCodeParams>
                {
                    new PrintPayQrCodeParams
                    {
                        // The spooler job id is sent as FileId.
                        FileId = paused.JobId,
                        pageCount = job.TotalPages,
                        copies = job.Copies,
                        is_color = isColor,
                        is_double = isDouble,
                        fileName = documentName,
                        paperName = config.PaperSize,
                        yunprint_type = config.PrintType
                    }
                });
                if (payCode == null)
                {
                    Reject(key, documentName, "无法获取付款二维码");
                    return;
                }
                // Invoke blocks this worker until the window has been created and shown on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Checked again here because the job may have been deleted, or monitoring
                    // stopped, while pricing was running.
                    if (!PausedJobs.ContainsKey(key))
                    {
                        return;
                    }
                    var window = new PrintPayWindow(documentName, job.TotalPages, job.Copies, price, payCode);
                    paused.PayWindow = window;
                    // Payment, cancel, deletion and stopping all close the window and land here.
                    // Only Paid true resumes the job; otherwise it is deleted.
                    window.Closed += (s, a) => FinishJob(key, window.Paid, job.Copies, price);
                    window.Show();
                });
            }
            catch (Exception ex)
            {
                logger.Error("电脑直接打印：计价失败", ex);
                // Any failure while pricing deletes the job rather than leaving it paused with no
                // window.
                Reject(key, documentName, "计价出错：" + ex.Message);
            }
        }

        /// <summary>等待作业写入打印队列完毕；作业已删除或已停止监视时返回 null</summary>
        private static JobInfo WaitUntilSpooled(string key, PausedJob paused)
        {
            // Polls every 500 ms while the job is still tracked. Each poll opens the printer,
            // enumerates the whole queue and picks out this job id.
            while (PausedJobs.ContainsKey(key))
            {
                JobInfo job = WithPrinter(paused.PrinterName, printer => EnumJobs(printer)?.FirstOrDefault(j => j.JobId == paused.JobId));
                // Returns as soon as the spooling bit clears, or returns null when the job is not
                // in the queue or the queue could not be read.
                if (job == null || (job.Status & WinSpool.JOB_STATUS_SPOOLING) == 0)
                {
                    return job;
                }
                Thread.Sleep(500);
            }
            return null;
        }

        /// <summary>无法计价：删除作业并告知原因</summary>
        private static void Reject(string key, string documentName, string reason)
        {
            // The job is deleted before the user is told, and the notification is posted to the UI
            // thread without waiting.
            FinishJob(key, false, 0, 0);
            logger.Warn("电脑直接打印：" + documentName + " 已取消，" + reason);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                NotificationWindow.ShowNotificationWithDelay("打印已取消", documentName + "\n" + reason, "❌", 8)));
        }

        /// <summary>付款后继续打印并上报；否则删除作业</summary>
        private static void FinishJob(string key, bool paid, int copies, float price)
        {
            // TryRemove lets only the first caller (window close, Stop or Reject) act on a key.
            // Later calls return here.
            if (!PausedJobs.TryRemove(key, out PausedJob job))
            {
                return;
            }
            if (paid)
            {
                ControlJob(job.PrinterName, job.JobId, WinSpool.JOB_CONTROL_RESUME);
                // The usage report runs in the background and is not awaited, so resuming does not
                // depend on it.
                Task.Run(() => WebApi.UpdatePCPrintNum(1, copies, price));
                logger.Info($"电脑直接打印：已付款 {price:0.00} 元，继续打印 {job.PrinterName} #{job.JobId}");
            }
            else
            {
                ControlJob(job.PrinterName, job.JobId, WinSpool.JOB_CONTROL_DELETE);
                logger.Info($"电脑直接打印：未付款，已删除作业 {job.PrinterName} #{job.JobId}");
            }
        }

        private static bool ControlJob(string printerName, int jobId, int command)
        {
            // Returns false when the printer cannot be opened or SetJob fails.
            return WithPrinter(printerName, printer => WinSpool.SetJob(printer, jobId, 0, IntPtr.Zero, command));
        }

        /// <summary>
        /// Opens the printer for one action and closes it even if the action throws. When
        /// OpenPrinter fails, the action is skipped and default(T) is returned, which is false or
        /// null.
        /// </summary>
        private static T WithPrinter<T>(string printerName, Func<IntPtr, T> action)
        {
            if (!WinSpool.OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
            {
                return default(T);
            }
            try
            {
                return action(printer);
            }
            finally
            {
                WinSpool.ClosePrinter(printer);
            }
        }

        /// <summary>读取队列中的作业；读取失败时返回 null（不能当作队列已空）</summary>
        private static List<JobInfo> EnumJobs(IntPtr printer)
        {
            var jobs = new List<JobInfo>();
            // Sizing call: with no buffer, only needed is filled in. A size of zero is treated as
            // an empty queue.
            WinSpool.EnumJobs(printer, 0, int.MaxValue, 2, IntPtr.Zero, 0, out int needed, out _);
            if (needed == 0)
            {
                return jobs;
            }
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                int returned;
                // 两次调用之间有新作业加入时缓冲区不够：按返回的新大小重新读取
                while (!WinSpool.EnumJobs(printer, 0, int.MaxValue, 2, buffer, needed, out needed, out returned))
                {
                    if (Marshal.GetLastWin32Error() != WinSpool.ERROR_INSUFFICIENT_BUFFER)
                    {
                        return null;
                    }
                    // ReAllocHGlobal may move the block. Updating buffer makes the finally block
                    // free the current block.
                    buffer = Marshal.ReAllocHGlobal(buffer, new IntPtr(needed));
                }
                // Records are contiguous JOB_INFO_2 entries at the start of the buffer, and the
                // strings they point to lie later in the same buffer.
                int size = Marshal.SizeOf(typeof(JOB_INFO_2));
                for (int i = 0; i < returned; i++)
                {
                    // PtrToStructure copies the strings into managed strings. JobInfo reads the
                    // DEVMODE at once because pDevMode points into this buffer, which is freed
                    // below.
                    jobs.Add(new JobInfo((JOB_INFO_2)Marshal.PtrToStructure(buffer + i * size, typeof(JOB_INFO_2))));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return jobs;
        }

        /// <summary>一台打印机的队列：变化通知 + 上次看到的作业状态</summary>
        private sealed class WatchedQueue : IDisposable
        {
            private readonly string _printerName;
            private readonly IntPtr _printer;
            private readonly IntPtr _change;
            /// <summary>
            /// Maps each job id to the status bits seen at the last refresh.
            /// </summary>
            private readonly Dictionary<int, int> _jobStatus;

            /// <summary>
            /// If the first queue read fails, the snapshot is empty, and every job already queued
            /// is reported as new at the first refresh.
            /// </summary>
            private WatchedQueue(string printerName, IntPtr printer, IntPtr change)
            {
                _printerName = printerName;
                _printer = printer;
                _change = change;
                // The notification handle is wrapped with ownsHandle false so that only
                // FindClosePrinterChangeNotification in Dispose closes it.
                Changed = new AutoResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(change, false) };
                // 开始监视之前已在队列中的作业不拦截
                _jobStatus = (EnumJobs(printer) ?? new List<JobInfo>()).ToDictionary(j => j.JobId, j => j.Status);
            }

            /// <summary>队列中的作业有变化时触发</summary>
            public WaitHandle Changed { get; }

            public static WatchedQueue Open(string printerName)
            {
                if (!WinSpool.OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
                {
                    logger.Warn("电脑直接打印：无法打开打印机 " + printerName);
                    return null;
                }
                IntPtr change = WinSpool.FindFirstPrinterChangeNotification(printer, WinSpool.PRINTER_CHANGE_JOB, 0, IntPtr.Zero);
                // On failure the printer handle is closed here, because no WatchedQueue will own
                // it.
                if (change == new IntPtr(-1))
                {
                    WinSpool.ClosePrinter(printer);
                    logger.Warn("电脑直接打印：无法监视打印机 " + printerName);
                    return null;
                }
                return new WatchedQueue(printerName, printer, change);
            }

            /// <summary>重新读取队列，把新作业、状态变化和已删除的作业通知出去</summary>
            public void Refresh()
            {
                // Resets the handle so it can signal the next change. The change flags are
                // discarded and the whole queue is read again instead.
                WinSpool.FindNextPrinterChangeNotification(_change, out _, IntPtr.Zero, IntPtr.Zero);
                List<JobInfo> jobs = EnumJobs(_printer);
                if (jobs == null)
                {
                    return; // 读取失败：保留上次看到的作业，下次变化时再比较
                }
                foreach (JobInfo job in jobs)
                {
                    bool isNew = !_jobStatus.TryGetValue(job.JobId, out int oldStatus);
                    // For example, a job first seen while spooling and later seen with that bit
                    // cleared raises two events, and only the first has IsNewJob true.
                    if (isNew || oldStatus != job.Status)
                    {
                        _jobStatus[job.JobId] = job.Status;
                        // The cast works because PrintJobStatus flags use the same bit values as
                        // the spooler's job status.
                        PrintJobStatusChanged?.Invoke(null, new PrintJobChangeEventArgs(_printerName, job.JobId, job.Document, (PrintJobStatus)job.Status, isNew));
                    }
                }
                // ToList takes a copy because _jobStatus is modified inside the loop.
                foreach (int jobId in _jobStatus.Keys.Except(jobs.Select(j => j.JobId)).ToList())
                {
                    _jobStatus.Remove(jobId);
                    PrintJobStatusChanged?.Invoke(null, new PrintJobChangeEventArgs(_printerName, jobId, null, PrintJobStatus.Deleted, false));
                }
            }

            public void Dispose()
            {
                // The notification is closed before the printer handle it was created from.
                WinSpool.FindClosePrinterChangeNotification(_change);
                WinSpool.ClosePrinter(_printer);
            }
        }

        /// <summary>队列中一个作业的页数、份数、颜色与单双面（取自作业的 DEVMODE）</summary>
        private sealed class JobInfo
        {
            /// <summary>
            /// With no DEVMODE, Copies stays 1 and IsColor and IsDuplex stay false. A DEVMODE value
            /// is used only when its dmFields bit is set.
            /// </summary>
            public JobInfo(JOB_INFO_2 info)
            {
                JobId = info.JobId;
                Document = info.pDocument;
                Status = info.Status;
                TotalPages = info.TotalPages;
                Copies = 1;
                if (info.pDevMode != IntPtr.Zero)
                {
                    var devMode = (DEVMODE)Marshal.PtrToStructure(info.pDevMode, typeof(DEVMODE));
                    // dmCopies counts only above 1: with DM_COPIES set, dmCopies 3 gives 3, and
                    // dmCopies 0 keeps 1.
                    if ((devMode.dmFields & WinSpool.DM_COPIES) != 0 && devMode.dmCopies > 1)
                    {
                        Copies = devMode.dmCopies;
                    }
                    // Colour requires dmColor 2. Duplex requires a dmDuplex value above 1.
                    IsColor = (devMode.dmFields & WinSpool.DM_COLOR) != 0 && devMode.dmColor == 2;
                    IsDuplex = (devMode.dmFields & WinSpool.DM_DUPLEX) != 0 && devMode.dmDuplex > 1;
                }
            }

            public int JobId { get; }
            public string Document { get; }
            public int Status { get; }
            public int TotalPages { get; }
            public int Copies { get; }
            public bool IsColor { get; }
            public bool IsDuplex { get; }
        }

        /// <summary>
        /// Tracks one paused job. PayWindow is set on the UI thread and read from the watch and
        /// worker threads.
        /// </summary>
        private sealed class PausedJob
        {
            public PausedJob(string printerName, int jobId)
            {
                PrinterName = printerName;
                JobId = jobId;
            }

            public string PrinterName { get; }
            public int JobId { get; }
            /// <summary>付款窗口，计价期间为 null</summary>
            public PrintPayWindow PayWindow { get; set; }
        }
    }
}
