/*
 * Checks that bytes saved with SaveDevmodeToFile come back unchanged from LoadDevmodeFromFile
 * under the returned name. Also checks that GetDevmodeFromFile throws an IOException-derived
 * exception for a name never saved.
 */
using System;
using System.IO;
using LorroNo.Print;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>打印预设（DEVMODE）保存到文件与读回</summary>
    public class HdevmodeHelperTests
    {
        [Fact]
        public void SavedPresetLoadsBackByItsFileName()
        {
            byte[] devMode = new byte[220];
            // The fixed seed gives the same 220 bytes on every run.
            new Random(7).NextBytes(devMode);

            string fileName = HdevmodeHelper.SaveDevmodeToFile(devMode);
            try
            {
                Assert.Equal(devMode, HdevmodeHelper.LoadDevmodeFromFile(fileName));
            }
            finally
            {
                // Cleanup expects the saved file under Documents\LorroNo\settings with the
                // returned name.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LorroNo", "settings", fileName));
            }
        }

        [Fact]
        public void MissingPresetFileThrows()
        {
            Assert.ThrowsAny<IOException>(() => HdevmodeHelper.GetDevmodeFromFile(Guid.NewGuid().ToString()));
        }
    }
}
