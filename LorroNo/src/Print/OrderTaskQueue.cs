/*
 * Keeps a table of print tasks, each with a callback, and runs a loop that checks every second how
 * their print jobs are doing. On each pass it loads the task's orders from the database and looks
 * for each order's file in that printer's spooler queue. It then works out one status per file and
 * reports Printing, Failed or Completed through FinishTask, which runs the callback on the thread
 * pool. Two shared static collections remember which files were seen printing and when a job first
 * went missing, so a job that leaves the spooler can be counted as finished. A task is only
 * watched after AddTask, and the loop itself never removes one; RemoveTask does that.
 */
using LorroNo.Repo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;

namespace LorroNo.Print
{
    /// <summary>
    /// 打印任务执行、状态检测队列
    /// </summary>
    class OrderTaskQueue
    {
        /// <summary>
        /// 待检测的打印任务队列（线程安全自行管理）
        /// </summary>
        static IDictionary<string, Action<JobStatus, List<Model.OrderModel>>> Queue = new Dictionary<string, Action<JobStatus, List<Model.OrderModel>>>();

        // Tracks (taskId + "__" + fileName) pairs that the monitor has already observed
        // PrintSystemJobInfo.IsPrinting (or IsInError) for. Used by the missing-job fallback below:
        // a job that disappears from the spooler after it was seen printing is treated as completed.
        private static readonly HashSet<string> PrintingSeenKeys = new HashSet<string>();

        // Per-job "first time we could not find the job in the spooler" timestamp.
        // We require the job to stay missing for a few seconds before we conclude PC print
        // succeeded, so a single refresh race (common for the first sheet) cannot flip it to
        // Success while the job is in fact still printing.
        private static readonly Dictionary<string, DateTime> MissingJobFirstSeen = new Dictionary<string, DateTime>();

        /// <summary>
        /// Builds the key shared by PrintingSeenKeys and MissingJobFirstSeen; a null file name
        /// counts as empty, so task "T1" with no file gives "T1__".
        /// </summary>
        private static string KeyOf(string taskId, string fileName)
        {
            return taskId + "__" + (fileName ?? string.Empty);
        }

        private static void MarkPrinting(string taskId, string fileName)
        {
            // Empty ids or names are never recorded, so HasSeenPrinting returns false for them
            // too.
            if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(fileName)) return;
            // The set is locked because the monitor thread and callers of PreMarkPrinting can
            // reach it at the same time.
            lock (PrintingSeenKeys)
            {
                PrintingSeenKeys.Add(KeyOf(taskId, fileName));
            }
        }

        private static bool HasSeenPrinting(string taskId, string fileName)
        {
            if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(fileName)) return false;
            lock (PrintingSeenKeys)
            {
                return PrintingSeenKeys.Contains(KeyOf(taskId, fileName));
            }
        }

        /// <summary>
        /// 预先标记该任务的文件已进入打印状态
        /// </summary>
        public static void PreMarkPrinting(string taskId, string fileName)
        {
            // Lets a caller record a file as printing before the monitor has seen its job, so a
            // job that leaves the spooler between two polls counts as completed at once instead of
            // after the five-second missing window.
            MarkPrinting(taskId, fileName);
        }

        /// <summary>
        /// 移除任务
        /// </summary>
        public static void RemoveTask(string taskId)
        {
            lock (Queue)
            {
                // Removing an id that is not registered does nothing; once removed, the monitor
                // skips the task and FinishTask finds no callback.
                Queue.Remove(taskId);
            }
        }


        /// <summary>
        /// 添加任务
        /// </summary>
        public static void AddTask(string taskId, Action<JobStatus, List<Model.OrderModel>> action)
        {
            lock (Queue)
            {
                // A second AddTask for the same id is ignored, so the first callback stays in
                // place.
                if (!Queue.ContainsKey(taskId))
                {
                    Queue.Add(taskId, action);
                }
            }
        }

        /// <summary>
        /// 完成任务
        /// </summary>
        public static void FinishTask(string taskId, JobStatus status, List<Model.OrderModel> order)
        {
            Action<JobStatus, List<Model.OrderModel>> action;
            lock (Queue)
            {
                // The callback is read under the lock but run outside it, so a slow callback does
                // not block AddTask, RemoveTask or the monitor.
                Queue.TryGetValue(taskId, out action);
            }
            // If the task id is unknown or was removed, no callback runs.
            if (action != null)
            {
                // Each notification runs as its own thread-pool task, so callbacks from the same
                // or later passes may overlap and finish in any order.
                Task.Run(() =>
                {
                    try { action(status, order); }
                    catch (Exception ex)
                    {
                        // Callback exceptions are logged and go no further, so they cannot stop
                        // the monitor loop.
                        App.Logger.Error("Task " + taskId + " callback error", ex);
                    }
                });
            }
        }

        /// <summary>
        /// 启动任务检测线程，检测每个任务的打印作业状态，并通过回调通知打印中/失败/完成
        /// </summary>
        /// <returns></returns>
        public static Thread RunOrderTaskCheck()
        {
            // The returned thread runs forever, polling once a second.
            Thread orderTaskCheckThread = new Thread(delegate ()
            {
                while (true)
                {
                    // The sleep comes first, so the first check happens about one second after
                    // start.
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        // Queue windows are hidden only when the setting is exactly the string
                        // "True"; any failure here is swallowed so the job checks still run.
                        if (AppSettingHelper.GetSettingString("PCSelfPrintingEnable") == "True")
                        {
                            HidePrinterQueue();
                        }
                    }
                    catch { }

                    List<string> taskIds;
                    lock (Queue)
                    {
                        // Works from a copy of the keys so tasks can be added or removed while the
                        // pass runs.
                        taskIds = Queue.Keys.ToList();
                    }
                    // When no tasks are registered, the pass opens no PrintServer at all.
                    if (taskIds.Count > 0)
                    {
                        try
                        {
                            // One print server and one queue list serve every task in this pass.
                            using (PrintServer printServer = new PrintServer())
                            {
                                PrintQueueCollection printQueues = printServer.GetPrintQueues();
                                foreach (string taskId in taskIds)
                                {
                                    lock (Queue)
                                    {
                                        // A task may have been removed since the copy was taken,
                                        // so it is checked again.
                                        if (!Queue.ContainsKey(taskId))
                                        {
                                            continue;
                                        }
                                    }

                                    OrderRepository orderRepository = new OrderRepository();
                                    // Orders are read fresh each pass. A file whose printer is not
                                    // found, or whose job has none of the three flags, keeps the
                                    // Status stored in the database.
                                    List<Model.OrderModel> orders = orderRepository.Get<Model.OrderModel>("select * from \"Order\" where TaskId=@taskId", new { taskId = taskId }).ToList();
                                    // A task with no order rows gets no callback in this pass.
                                    if (orders.Count == 0)
                                    {
                                        // 任务没有关联的订单文件，跳过
                                        continue;
                                    }

                                    foreach (Model.OrderModel item in orders)
                                    {
                                        // Printer names are compared exactly and case-sensitively;
                                        // an order whose printer is not found is skipped with its
                                        // stored status.
                                        PrintQueue q = printQueues.Where(a => a.Name == item.PrinterName).FirstOrDefault();
                                        if (q == null)
                                        {
                                            continue;
                                        }
                                        // Refresh the queue so the job list reflects the current
                                        // spooler.
                                        q.Refresh();
                                        // A job matches the file three ways: same name ignoring
                                        // case, a job name that starts with the file name, or
                                        // equal names once extensions are dropped. For example,
                                        // file "a.pdf" matches job "a.pdf - 1" and job "a.docx".
                                        // The first matching job is used.
                                        PrintSystemJobInfo job = q.GetPrintJobInfoCollection()
                                            .FirstOrDefault(j =>
                                                string.Equals(j.Name, item.FileName, StringComparison.OrdinalIgnoreCase) ||
                                                j.Name.StartsWith(item.FileName, StringComparison.OrdinalIgnoreCase) ||
                                                (System.IO.Path.GetFileNameWithoutExtension(j.Name)?.Equals(
                                                        System.IO.Path.GetFileNameWithoutExtension(item.FileName), StringComparison.OrdinalIgnoreCase) ?? false));
                                        if (job != null)
                                        {
                                            job.Refresh();
                                            // The flags are checked in this order, so a job
                                            // flagged both printing and in error counts as
                                            // printing. Only Printing and Failed are written per
                                            // file; Completed stays in memory until the whole task
                                            // completes.
                                            if (job.IsPrinting)
                                            {
                                                item.Status = (int)JobStatus.Printing;
                                                orderRepository.Update(new Model.OrderModel { TaskId = taskId, FileId = item.FileId, Status = (int)JobStatus.Printing }, "update \"Order\" set Status=@Status where TaskId=@TaskId and FileId=@FileId");
                                                MarkPrinting(taskId, item.FileName);
                                            }
                                            else if (job.IsCompleted)
                                            {
                                                item.Status = (int)JobStatus.Completed;
                                            }
                                            else if (job.IsInError)
                                            {
                                                item.Status = (int)JobStatus.Failed;
                                                orderRepository.Update(new Model.OrderModel { TaskId = taskId, FileId = item.FileId, Status = (int)JobStatus.Failed }, "update \"Order\" set Status=@Status where TaskId=@TaskId and FileId=@FileId");
                                                // Errored files are also marked as seen, so if the
                                                // job later vanishes it counts as completed.
                                                MarkPrinting(taskId, item.FileName);
                                            }
                                            // 作业还在打印队列中，清除“该文件的打印作业消失”计时器
                                            lock (MissingJobFirstSeen) { MissingJobFirstSeen.Remove(KeyOf(item.TaskId, item.FileName)); }
                                            // The job is still present, so the missing-job logic
                                            // below does not apply.
                                            continue;
                                        }

                                        // 作业已不在打印队列中（已被取走 / 打印完毕 / 被驱动隐藏）：
                                        // 若之前看到过该作业在打印，则视为已完成；
                                        // 否则容忍一个短暂的过渡窗口（Refresh 竞态导致的瞬时缺失），
                                        // 连续几秒都找不到后才视为已完成。
                                        if (HasSeenPrinting(taskId, item.FileName))
                                        {
                                            // The job was seen printing earlier and is now gone,
                                            // so it counts as completed straight away.
                                            item.Status = (int)JobStatus.Completed;
                                        }
                                        else
                                        {
                                            // The job has not been seen printing. The first pass
                                            // that misses it starts a timer and reports Printing.
                                            // The first pass more than five seconds later gives up
                                            // and reports Completed. With one-second sleeps that
                                            // is about the sixth missing pass.
                                            bool giveUp = false;
                                            lock (MissingJobFirstSeen)
                                            {
                                                string missKey = KeyOf(item.TaskId, item.FileName);
                                                if (!MissingJobFirstSeen.ContainsKey(missKey))
                                                {
                                                    MissingJobFirstSeen[missKey] = DateTime.UtcNow;
                                                }
                                                else if (DateTime.UtcNow - MissingJobFirstSeen[missKey] > TimeSpan.FromSeconds(5))
                                                {
                                                    giveUp = true;
                                                    MissingJobFirstSeen.Remove(missKey);
                                                }
                                            }
                                            // While the window is open the file counts as
                                            // Printing, so the task gets Printing callbacks during
                                            // that time.
                                            item.Status = giveUp ? (int)JobStatus.Completed : (int)JobStatus.Printing;
                                        }
                                    }
                                    // 只要还有任一作业在打印中 → 通知打印中
                                    if (orders.Any(a => a.Status == (int)JobStatus.Printing))
                                    {
                                        // A Printing callback is sent on every pass while any file
                                        // is printing, with the full order list.
                                        FinishTask(taskId, JobStatus.Printing, orders);
                                    }
                                    if (orders.Any(a => a.Status == (int)JobStatus.Failed))
                                    {
                                        // This check does not depend on the Printing one, so one
                                        // pass can send both Printing and Failed. The Failed
                                        // callback gets only the failed orders.
                                        FinishTask(taskId, JobStatus.Failed, orders.Where(o => o.Status == (int)JobStatus.Failed).ToList());
                                    }
                                    else if (orders.All(a => a.Status == (int)JobStatus.Completed))
                                    {
                                        // The task is done only if nothing failed and every order
                                        // is Completed. Its tracking entries are then cleared;
                                        // locks are taken seen-set first, then timer map, and no
                                        // other code nests them the other way.
                                        lock (PrintingSeenKeys)
                                        {
                                            foreach (Model.OrderModel o in orders)
                                            {
                                                PrintingSeenKeys.Remove(KeyOf(taskId, o.FileName));
                                                // This key matches KeyOf whenever FileName is not
                                                // null.
                                                lock (MissingJobFirstSeen) { MissingJobFirstSeen.Remove(taskId + "__" + o.FileName); }
                                            }
                                        }
                                        // One update marks every row of the task as Completed.
                                        orderRepository.Update(new Model.OrderModel { TaskId = taskId, Status = (int)JobStatus.Completed }, "update \"Order\" set Status=@Status where TaskId=@TaskId");
                                        FinishTask(taskId, JobStatus.Completed, orders);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception ends the rest of this pass for all remaining tasks;
                            // the loop tries again a second later.
                            App.Logger.Error("Monitor loop error", ex);
                        }
                    }
                }
            });
            orderTaskCheckThread.Start();
            return orderTaskCheckThread;
        }

        /// <summary>
        /// 如果开启了PC自己打印，则隐藏打印机的打印队列窗口，保证打印机打印时不弹出打印队列窗口
        /// </summary>
        /// <returns></returns>
        public static PrintQueue HidePrinterQueue()
        {
            // Checks every local queue and, for each one not yet hidden, calls
            // WinApi.HidePrintQueueWindow on the UI dispatcher. Dispatcher.Invoke blocks until
            // that call finishes. Errors are swallowed, and both paths return null.
            using (PrintServer printServer = new LocalPrintServer())
            {
                try
                {
                    foreach (PrintQueue pq in printServer.GetPrintQueues())
                    {
                        if (!pq.IsHidden)
                        {
                            App.Current.Dispatcher.Invoke(delegate
                            {
                                WinApi.HidePrintQueueWindow(pq.Name);
                            });
                        }
                    }
                }
                catch
                {
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// These numbers are cast to int and stored in the Order table's Status column, so changing
        /// them changes how stored rows are read.
        /// </summary>
        public enum JobStatus
        {
            Printing = 16,
            Completed = 4096,
            Failed = 2,
        }
    }
}
