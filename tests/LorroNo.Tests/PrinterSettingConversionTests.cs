/*
 * Checks conversion in both directions between the database model, which stores flags as integers,
 * and INIPrinterSetting, which holds them as booleans. It also checks the defaults a newly named
 * setting writes back.
 */
using LorroNo.Model;
using LorroNo.Print;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>内存中的打印配置与数据库模型互相转换</summary>
    public class PrinterSettingConversionTests
    {
        [Fact]
        public void DatabaseModelRoundTripsThroughINIPrinterSetting()
        {
            var model = new PrinterConfigModel
            {
                PrinterSettingName = "Printer_7",
                PrinterSettingDisplayName = "证件照冲印",
                PrinterName = "EPSON L805",
                Enable = 1,
                PrintType = 2,
                PaperPosition = 1,
                SupportsColor = 1,
                PaperSize = "6寸",
                CanDuplex = 0,
                ResolutionX = 600,
                ResolutionY = 1200,
                ResolutionKind = -4,
                PaperSource = "后部进纸",
                DevModeFileName = "preset-file",
                SortOrder = 5,
                ColorOverridePreset = 0
            };

            // Integer flags become booleans here: Enable 1 gives true, while CanDuplex 0 and
            // ColorOverridePreset 0 give false.
            INIPrinterSetting setting = INIPrinterSetting.FromDatabaseModel(model);
            Assert.True(setting.Enable);
            Assert.False(setting.CanDuplex);
            Assert.False(setting.ColorOverridePreset);

            PrinterConfigModel back = setting.ToConfigModel();
            // Comparing the JSON of both models checks every serialized property in one assertion.
            // A field lost or altered on either leg of the round trip fails the test.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(model), Newtonsoft.Json.JsonConvert.SerializeObject(back));
        }

        [Fact]
        public void NewSettingDefaultsToEnabledColourChoiceAndOrderColourOverride()
        {
            // Only the setting name is supplied, so every asserted value below is a constructor
            // default carried through ToConfigModel.
            PrinterConfigModel model = new INIPrinterSetting("Printer_1").ToConfigModel();

            Assert.Equal(1, model.Enable);
            Assert.Equal(0, model.PrintType);
            Assert.Equal(2, model.SupportsColor);
            Assert.Equal(1, model.ColorOverridePreset);
        }
    }
}
