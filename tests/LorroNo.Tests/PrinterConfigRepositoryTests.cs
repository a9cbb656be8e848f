/*
 * Tests PrinterConfigRepository against the real database. Each test's constructor runs
 * InitializeTables, every config uses a printer name with a fresh GUID, and Dispose deletes all
 * configs of that printer. NewConfig builds the same setting name for the same suffix, so two
 * calls give two models for one row; the tests use this to produce updates and duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroNo.Model;
using LorroNo.Repo;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>打印配置表：保存、更新、列出、批量导入、删除</summary>
    public class PrinterConfigRepositoryTests : IDisposable
    {
        private readonly PrinterConfigRepository _repository = new PrinterConfigRepository();
        private readonly string _printerName = "测试打印机-" + Guid.NewGuid().ToString("N");

        public PrinterConfigRepositoryTests()
        {
            PrinterConfigRepository.InitializeTables();
        }

        public void Dispose()
        {
            _repository.DeleteConfigsByPrinterName(_printerName);
        }

        private PrinterConfigModel NewConfig(string suffix, int sortOrder = 0)
        {
            return new PrinterConfigModel
            {
                PrinterSettingName = "Printer_" + suffix + "_" + _printerName,
                PrinterSettingDisplayName = "文档打印" + suffix,
                PrinterName = _printerName,
                Enable = 1,
                PrintType = 0,
                SupportsColor = 2,
                PaperSize = "A4",
                CanDuplex = 1,
                SortOrder = sortOrder,
                ColorOverridePreset = 1
            };
        }

        [Fact]
        public void SaveThenUpdateKeepsOneRowWithNewValues()
        {
            PrinterConfigModel config = NewConfig("1");
            // Both the first insert and the later update are expected to affect exactly one row.
            Assert.Equal(1, _repository.SaveOrUpdateConfig(config));
            int id = _repository.GetConfigByName(config.PrinterSettingName).ID;

            PrinterConfigModel changed = NewConfig("1");
            changed.PaperSize = "A3";
            changed.Enable = 0;
            changed.DevModeFileName = "preset";
            Assert.Equal(1, _repository.SaveOrUpdateConfig(changed));

            PrinterConfigModel saved = Assert.Single(_repository.GetConfigsByPrinterName(_printerName));
            // The unchanged ID after the second save shows it updated the existing row, matched by
            // setting name, instead of adding one.
            Assert.Equal(id, saved.ID);
            Assert.Equal("A3", saved.PaperSize);
            Assert.Equal(0, saved.Enable);
            Assert.Equal("preset", saved.DevModeFileName);
            Assert.True(_repository.ConfigExists(config.PrinterSettingName));
        }

        [Fact]
        public void ListsFollowSortOrderAndEnableFilter()
        {
            // The configs are inserted as b, a, c, so the expected a, b, c order is not insertion
            // order.
            _repository.SaveOrUpdateConfig(NewConfig("b", sortOrder: 2));
            _repository.SaveOrUpdateConfig(NewConfig("a", sortOrder: 1));
            PrinterConfigModel disabled = NewConfig("c", sortOrder: 3);
            disabled.Enable = 0;
            _repository.SaveOrUpdateConfig(disabled);

            Assert.Equal(new[] { "文档打印a", "文档打印b", "文档打印c" },
                _repository.GetConfigsByPrinterName(_printerName).Select(c => c.PrinterSettingDisplayName));
            // GetEnableConfigs spans all printers, so the result is narrowed to this test's
            // printer. The disabled config c is excluded.
            Assert.Equal(new[] { "文档打印a", "文档打印b" },
                _repository.GetEnableConfigs().Where(c => c.PrinterName == _printerName).Select(c => c.PrinterSettingDisplayName));
        }

        [Fact]
        public void BatchInsertReplacesExistingName()
        {
            _repository.SaveOrUpdateConfig(NewConfig("1"));
            PrinterConfigModel replacement = NewConfig("1");
            replacement.PaperSize = "6寸";

            // Both models count as inserted, including the one that replaces an existing name.
            int inserted = _repository.BatchInsertConfigs(new List<PrinterConfigModel> { replacement, NewConfig("2") });

            Assert.Equal(2, inserted);
            // Ordering by display name (文档打印1, then 文档打印2) pairs 6寸 with the replaced config and
            // A4 with the new one.
            Assert.Equal(new[] { "6寸", "A4" }, _repository.GetConfigsByPrinterName(_printerName).OrderBy(c => c.PrinterSettingDisplayName).Select(c => c.PaperSize));
        }

        [Fact]
        public async Task BatchInsertAsyncRollsBackOnDuplicateName()
        {
            PrinterConfigModel first = NewConfig("1");
            // The two models share one setting name, so the batch fails. ThrowsAnyAsync accepts
            // any exception type.
            await Assert.ThrowsAnyAsync<Exception>(() => _repository.BatchInsertConfigsAsync(new List<PrinterConfigModel> { first, NewConfig("1") }));

            // No row remains, so the first model's insert was undone together with the failed
            // batch.
            Assert.Empty(_repository.GetConfigsByPrinterName(_printerName));
            // The same model inserts alone afterwards and returns 1.
            Assert.Equal(1, await _repository.BatchInsertConfigsAsync(new List<PrinterConfigModel> { first }));
        }

        [Fact]
        public void DeleteByNameAndByPrinter()
        {
            _repository.SaveOrUpdateConfig(NewConfig("1"));
            _repository.SaveOrUpdateConfig(NewConfig("2"));

            // Deleting by setting name removes one row, and GetConfigByName then returns null.
            Assert.Equal(1, _repository.DeleteConfig(NewConfig("1").PrinterSettingName));
            Assert.Null(_repository.GetConfigByName(NewConfig("1").PrinterSettingName));
            // Only config 2 is left, so deleting by printer returns 1, and Dispose's delete later
            // finds nothing.
            Assert.Equal(1, _repository.DeleteConfigsByPrinterName(_printerName));
            Assert.Empty(_repository.GetConfigsByPrinterName(_printerName));
        }
    }
}
