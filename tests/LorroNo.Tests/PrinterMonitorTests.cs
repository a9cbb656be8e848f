/*
 * Checks how PrinterMonitor sorts status codes into two questions: whether a print job may still
 * be started and whether the user should be warned. In every row of the theory the two answers are
 * opposite. A separate test checks the readable status text.
 */
using LorroNo.Print;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>打印机状态码：能否继续发起打印、是否提醒用户</summary>
    public class PrinterMonitorTests
    {
        [Theory]
        [InlineData(PrinterMonitor.StatusUncollected, true, false)]
        [InlineData(PrinterMonitor.StatusReady, true, false)]
        [InlineData(PrinterMonitor.StatusUnknown, true, false)]
        [InlineData(PrinterMonitor.StatusPrinting, true, false)]
        [InlineData(PrinterMonitor.StatusWarmingUp, true, false)]
        [InlineData(PrinterMonitor.StatusStopped, true, false)]
        [InlineData(PrinterMonitor.StatusOther, false, true)]
        [InlineData(PrinterMonitor.StatusOffline, false, true)]
        [InlineData(PrinterMonitor.StatusPaperIssue, false, true)]
        [InlineData(99, false, true)]
        public void UsableAndAlertStatuses(int status, bool usable, bool alert)
        {
            Assert.Equal(usable, PrinterMonitor.IsUsableStatus(status));
            Assert.Equal(alert, PrinterMonitor.IsAlertStatus(status));
        }

        [Fact]
        public void UnknownCodeIsReportedWithTheCode()
        {
            Assert.Equal("缺纸或卡纸（请加纸或清除卡纸）", PrinterMonitor.GetStatusStr(PrinterMonitor.StatusPaperIssue));
            // An unrecognised code has no fixed text, so only the embedded number is checked.
            Assert.Contains("代码 42", PrinterMonitor.GetStatusStr(42));
        }
    }
}
