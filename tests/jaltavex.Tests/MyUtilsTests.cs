/*
 * Checks the settings store. Values of three JSON kinds survive a reload from disk, missing keys
 * and kind mismatches read as null, and a failed write returns false.
 */
using System;
using System.IO;
using jaltavex.Sources.Utils;
using Xunit;

namespace jaltavex.Tests
{
    public class MyUtilsTests
    {
        [Fact]
        public void StoredSettingsAreReadBackAfterReload()
        {
            TestFolders.UseNewDataFolder();
            MyUtils.InitLocalSettings();

            Assert.True(MyUtils.AddUpdateAppSettings("StartMinimized", true));
            Assert.True(MyUtils.AddUpdateAppSettings("w_left", 120.5));
            Assert.True(MyUtils.AddUpdateAppSettings("ClientOrigin", "DEV"));
            // Reloading from the file shows the values were written to disk, not just kept in
            // memory.
            MyUtils.InitLocalSettings();

            Assert.True(MyUtils.ReadSettingAsBool("StartMinimized"));
            Assert.Equal(120.5, MyUtils.ReadSettingAsDouble("w_left"));
            Assert.Equal("DEV", MyUtils.ReadSettingAsString("ClientOrigin"));
        }

        [Fact]
        public void MissingKeyOrOtherKindReadsAsNull()
        {
            TestFolders.UseNewDataFolder();
            MyUtils.InitLocalSettings();
            MyUtils.AddUpdateAppSettings("FirstSetup", false);

            Assert.Null(MyUtils.ReadSettingAsBool("StartMinimized"));
            Assert.Null(MyUtils.ReadSettingAsString("FirstSetup"));
            Assert.Null(MyUtils.ReadSettingAsDouble("FirstSetup"));
        }

        [Fact]
        public void UnwritableStoreReportsFailure()
        {
            var file = Path.GetTempFileName();
            // With the data folder pointed under an existing file, the folder cannot be created,
            // and AddUpdateAppSettings reports that as false.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
            try
            {
                Assert.False(MyUtils.AddUpdateAppSettings("StartMinimized", true));
            }
            finally
            {
                // Restores a usable data folder for the tests that follow.
                TestFolders.UseNewDataFolder();
            }
        }
    }
}
