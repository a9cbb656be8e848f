/*
 * Immutable description of one change in a watched print queue: the printer, job id, document
 * name, status flags, and whether the job was just added.
 */
using System;
using System.Printing;

namespace LorroNo.PrintQueueMonitor
{
    /// <summary>
    /// 打印队列中作业的变化（新作业、状态变化、已删除）
    /// </summary>
    public class PrintJobChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Deletion events raised by the queue watcher carry a null jobName, IsNewJob false and a
        /// Deleted status.
        /// </summary>
        public PrintJobChangeEventArgs(string printerName, int jobID, string jobName, PrintJobStatus jobStatus, bool isNewJob)
        {
            PrinterName = printerName;
            JobID = jobID;
            JobName = jobName;
            JobStatus = jobStatus;
            IsNewJob = isNewJob;
        }

        public string PrinterName { get; }
        public int JobID { get; }
        /// <summary>作业的文档名</summary>
        public string JobName { get; }
        /// <summary>作业状态；作业已从队列中删除时含 Deleted</summary>
        public PrintJobStatus JobStatus { get; }
        /// <summary>是否是刚加入队列的作业</summary>
        public bool IsNewJob { get; }
    }
}
