/*
 * Checks that AppSettingViewModel writes its values into Properties.Settings and reads them back,
 * and how Util.GetServerRegion picks the region out of the saved-variables file that AddonTree
 * writes.
 */
using System.IO;
using Xunit;

namespace MeldeTro.Tests
{
    public class SettingsAndRegionTests
    {
        [Fact]
        public void SaveSettingKeepsValuesWithAutoStartOff()
        {
            var gamePath = Path.Combine(AddonTree.Root, "eso64.exe");
            var viewModel = new AppSettingViewModel
            {
                ESOPath = gamePath,
                AutoStartMethod = AutoStartMethod.None,
                HideAfterAutoStart = true,
            };

            viewModel.SaveSetting();
            // Reload drops the in-memory values, so the asserts read what SaveSetting actually
            // stored.
            Properties.Settings.Default.Reload();

            Assert.Equal(gamePath, Properties.Settings.Default.ESOPath);
            Assert.Equal((int)AutoStartMethod.None, Properties.Settings.Default.AutoStartMethod);
            Assert.True(Properties.Settings.Default.HideAfterAutoStart);
            // A fresh view model must load the saved values.
            var reopened = new AppSettingViewModel();
            Assert.Equal(AutoStartMethod.None, reopened.AutoStartMethod);
            Assert.Equal(gamePath, reopened.ESOPath);
        }

        /// <summary>
        /// Case one: the first account has no ServerRegion and a later account has EU, which is
        /// found. Case two has no ServerRegion at all, so the result is Unknown. With null the file
        /// is deleted, which also gives Unknown.
        /// </summary>
        [Theory]
        [InlineData("MyAddonSavedVars =\n{\n    [\"Default\"] =\n    {\n        [\"@first\"] =\n        {\n            [\"$AccountWide\"] =\n            {\n                [\"ActualVersion\"] = 12,\n            },\n        },\n        [\"@second\"] =\n        {\n            [\"$AccountWide\"] =\n            {\n                [\"ServerRegion\"] = \"EU\",\n            },\n        },\n    },\n}\n", ServerRegion.EU)]
        [InlineData("MyAddonSavedVars =\n{\n    [\"Default\"] =\n    {\n        [\"@first\"] =\n        {\n            [\"$AccountWide\"] =\n            {\n                [\"ClientCulture\"] = \"en\",\n            },\n        },\n    },\n}\n", ServerRegion.Unknown)]
        [InlineData(null, ServerRegion.Unknown)]
        public void GetServerRegionReadsTheSavedVariables(string savedVariables, ServerRegion expected)
        {
            AddonTree.WriteSavedVariables(savedVariables);

            Assert.Equal(expected, Util.GetServerRegion());
        }
    }
}
