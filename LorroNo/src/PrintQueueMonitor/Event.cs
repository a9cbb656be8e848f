namespace LorroNo.PrintQueueMonitor
{
    /// <summary>
    /// This event occurs when a print job is changed
    /// </summary>
    /// <param name="Sender"></param>
    /// <param name="e"></param>
    public delegate void PrintJobStatusChanged(object Sender, PrintJobChangeEventArgs e);
}
