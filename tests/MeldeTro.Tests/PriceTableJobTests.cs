using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MeldeTro.Tests
{
    public class PriceTableJobTests
    {
        /// <summary>
        /// Writes a table whose first line is "--Version = n" and whose second line is "-- " plus
        /// the origin.
        /// </summary>
        private static void WriteTable(string folder, string name, int version, string from)
        {
            File.WriteAllText(Path.Combine(folder, name), "--Version = " + version + "\n-- " + from + "\n");
        }

        private static string From(string path)
        {
            // Reads the second line, the origin marker.
            return File.ReadLines(path).ElementAt(1);
        }

        [Theory]
        [InlineData(2, 4, "-- site", "-- site")]   // older lookup table: the full package
        [InlineData(3, 4, "-- local", "-- site")]  // current lookup table, older prices: the price table alone
        [InlineData(3, 5, "-- local", "-- local")] // both current: nothing
        public async Task PriceTablesAreBroughtCurrent(int localLookupVersion, int localPriceVersion, string lookupFrom, string priceFrom)
        {
            // The site's versions stay fixed at 5 and 3, and the InlineData cases vary only the
            // local versions against them.
            WriteTable(TradeSites.NADataFolder, "PriceTableNA.lua", 5, "site");
            WriteTable(TradeSites.NADataFolder, "ItemLookUpTable_EN.lua", 3, "site");
            WriteTable(Constants.AddonDirectory, "PriceTableNA.lua", localPriceVersion, "local");
            WriteTable(Constants.AddonDirectory, "ItemLookUpTable_EN.lua", localLookupVersion, "local");

            var messages = await TradeSites.RunAsync("UpdatePriceTableAsync", ServerRegion.NA);

            Assert.Equal(lookupFrom, From(Constants.ItemLookupTablePath));
            Assert.Equal(priceFrom, From(Constants.PriceTableNAPath));
            // The expected message depends only on whether the price table was replaced.
            var expected = priceFrom == "-- site" ? Resources.StringResource.MsgUpdateItemPriceSuccess : Resources.StringResource.MsgItemPriceNoUpdateNeeded;
            Assert.Equal(expected, messages.Single().Text);
            // The working folder is AddonTree's Client folder, and no ZIP package may be left in
            // it after the run.
            Assert.Empty(Directory.GetFiles(Directory.GetCurrentDirectory(), "*.zip"));
        }

        [Fact]
        public void UpdaterIsEmbeddedUnderTheNamesTheUpdateCheckReads()
        {
            foreach (var file in new[] { "AutoUpdate.exe", "AutoUpdate.exe.config" })
            {
                // Each updater file must be embedded under "MeldeTro.Updater." followed by its
                // file name.
                Assert.NotNull(typeof(WELTERIXCmd).Assembly.GetManifestResourceStream("MeldeTro.Updater." + file));
            }
        }
    }
}
