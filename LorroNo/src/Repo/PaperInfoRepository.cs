/*
 * Keeps one remaining-paper count per configuration key in a PaperInfo table, which the
 * constructor creates if it is missing. A key that was never written reads as 0, and each write
 * replaces the stored value.
 */
using System.Linq;
using LorroNo.Model;

namespace LorroNo.Repo
{
    /// <summary>
    /// 每个打印配置（Printer_N）的剩余纸张数
    /// </summary>
    public class PaperInfoRepository : SQLiteBaseRepository<PaperInfoModel>
    {
        public PaperInfoRepository()
        {
            Run(@"CREATE TABLE IF NOT EXISTS ""PaperInfo"" (
                      ""PrinterIndex"" TEXT PRIMARY KEY,
                      ""Count"" INTEGER NOT NULL DEFAULT 0
                  );");
        }

        /// <summary>获取打印配置的纸张余量，未登记过的配置余量为 0</summary>
        public PaperInfoModel GetPaperInfo(string printerIndex)
        {
            // FirstOrDefault gives null when no row matches, so an unknown key reports 0 without a
            // row being inserted.
            return Get<PaperInfoModel>("SELECT * FROM PaperInfo WHERE PrinterIndex = @printerIndex", new { printerIndex }).FirstOrDefault()
                ?? new PaperInfoModel { PrinterIndex = printerIndex, Count = 0 };
        }

        /// <summary>设置打印配置的纸张余量</summary>
        public void UpdatePrintIndexPaperCount(string printerIndex, int count)
        {
            // INSERT OR REPLACE on the primary key adds the row the first time and overwrites
            // Count after that, so the argument is the new total, not an amount to subtract.
            Save(new PaperInfoModel { PrinterIndex = printerIndex, Count = count },
                "INSERT OR REPLACE INTO PaperInfo (PrinterIndex, Count) VALUES (@PrinterIndex, @Count)");
        }
    }
}
