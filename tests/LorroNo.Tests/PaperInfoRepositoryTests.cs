/*
 * Checks that an unknown configuration key reads as 0. Also checks that each
 * UpdatePrintIndexPaperCount replaces the stored count: 500, then 500 - 3, leaves 497.
 */
using System;
using LorroNo.Repo;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>每个打印配置的剩余纸张数</summary>
    public class PaperInfoRepositoryTests
    {
        [Fact]
        public void CountStartsAtZeroAndKeepsTheLastValueSet()
        {
            var repository = new PaperInfoRepository();
            // The random key keeps this row apart from any real configuration.
            string printerIndex = "Printer_" + Guid.NewGuid().ToString("N");

            Assert.Equal(0, repository.GetPaperInfo(printerIndex).Count);

            repository.UpdatePrintIndexPaperCount(printerIndex, 500);
            // 订单打印完成后按 IndexPage 的算法扣减
            repository.UpdatePrintIndexPaperCount(printerIndex, repository.GetPaperInfo(printerIndex).Count - 3);

            Assert.Equal(497, repository.GetPaperInfo(printerIndex).Count);
            PaperInfoRepository.Run("delete from PaperInfo where PrinterIndex = '" + printerIndex + "'");
        }
    }
}
