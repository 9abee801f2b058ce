using MeldeTro.JsonModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MeldeTro.Tests
{
    public class UploadJobTests
    {
        /// <summary>
        /// Computed once, so every offset in the test data is measured from the same instant.
        /// </summary>
        private static readonly long Now = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);

        /// <summary>
        /// Builds one Lua entry. The ID field is left out when id is null, and the item link embeds
        /// the uid.
        /// </summary>
        private static string Item(long uid, int? id, string times)
        {
            return String.Format(
                "{{ [\"UID\"] = {0}, {1}[\"ItemLink\"] = \"|H0:item:{0}|h|h\", [\"Name\"] = \"Item {0}\", [\"Amount\"] = 2, [\"TotalPrice\"] = 150, [\"QualityID\"] = 3, {2} }},\n",
                uid, id == null ? "" : String.Format("[\"ID\"] = {0}, ", id), times);
        }

        /// <summary>
        /// Negative offsets flip direction: discoverAgo -600 puts discovery ten minutes in the
        /// future, and expireIn -10 makes the listing already expired.
        /// </summary>
        private static string Listing(long uid, int? id, long discoverAgo, long expireIn)
        {
            return Item(uid, id, String.Format("[\"DiscoverTime\"] = {0}, [\"ExpireTime\"] = {1}", Now - discoverAgo, Now + expireIn));
        }

        private static string Sale(long uid, int? id, long saleAgo)
        {
            return Item(uid, id, String.Format("[\"SaleTime\"] = {0}", Now - saleAgo));
        }

        /// <summary>
        /// Wraps the data in one account's $AccountWide block under the key region plus "Data",
        /// with auto-recording and self-entry upload enabled.
        /// </summary>
        private static string SavedVariables(string account, string region, string data)
        {
            return "QuameTecVars =\n{\n[\"Default\"] =\n{\n[\"" + account + "\"] =\n{\n[\"$AccountWide\"] =\n{\n"
                + "[\"ActualVersion\"] = 12,\n[\"ClientCulture\"] = \"en\",\n[\"ServerRegion\"] = \"" + region + "\",\n"
                + "[\"Settings\"] = { [\"EnableAutoRecordStoreEntries\"] = true, [\"EnableSelfEntriesUpload\"] = true },\n"
                + "[\"" + region + "Data\"] =\n{\n" + data + "},\n},\n},\n},\n}\n";
        }

        /// <summary>
        /// Reads under the Posts lock. Each post at the path holds a JSON array of T, and the
        /// arrays from all matching posts are joined in order.
        /// </summary>
        private static List<T> Read<T>(TradeSite.TradeSiteServer site, string path)
        {
            lock (site.Posts)
            {
                return site.Posts.Where(p => p.Key == path)
                    .SelectMany(p => (List<T>)new DataContractJsonSerializer(typeof(List<T>)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(p.Value))))
                    .ToList();
            }
        }

        [Fact]
        public async Task UploadSendsWhatPassesTheRulesOnce()
        {
            var site = TradeSites.NA;
            var guildOne = new StringBuilder();
            // 120 valid listings, uids 1001 to 1120 with IDs 1 to 120, each discovered 60 s ago
            // and expiring in an hour.
            for (var uid = 1001; uid <= 1120; uid++)
            {
                guildOne.Append(Listing(uid, uid - 1000, 60, 3600));
            }
            guildOne.Append(Listing(1001, 1, 30, 3600))      // newer copy of 1001 replaces the first
                .Append(Listing(1500, 5, 30000, 3600))       // discovered more than 6 h ago
                .Append(Listing(1501, 5, 60, -10))           // expired
                .Append(Listing(1502, 5, -600, 3600))        // stamped in the future
                .Append(Listing(0, 5, 60, 3600))             // no UID
                .Append(Listing(1600, null, 60, 3600));      // no item ID: sent as an item link
            AddonTree.WriteSavedVariables(SavedVariables("@alice", "NA",
                "[\"AutoRecordEntries\"] = { [\"Guilds\"] = {\n"
                + "[\"Guild One\"] = { [\"KioskLocationID\"] = 7, [\"LastUpdate\"] = " + Now + ", [\"PlayerListings\"] = { [\"@seller\"] = {\n" + guildOne + "} } },\n"
                + "[\"Guild Two\"] = { [\"KioskLocationID\"] = 8, [\"LastUpdate\"] = " + Now + ", [\"PlayerListings\"] = { [\"@other\"] = {\n" + Listing(1700, 70, 120, 3600) + "} } },\n"
                + "} },\n"
                + "[\"Guilds\"] = { [\"Guild Two\"] = { [\"KioskLocationID\"] = 8, [\"LastFullScan\"] = " + (Now - 200) + ", [\"Entries\"] = {\n" + Item(2001, 9, "") + "} } },\n"
                + "[\"SaleHistoryEntries\"] = { [\"Guilds\"] = { [\"Guild One\"] = { [\"KioskLocationID\"] = 7, [\"PlayerListings\"] = { [\"@buyer\"] = {\n"
                + Sale(3001, 1, 500) + Sale(3001, 1, 600) + Sale(3002, 2, 90000) + Sale(3003, null, 300) + "} } } } },\n"));
            // Zero marks mean no entry is skipped because of an earlier run.
            Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime = 0;
            Properties.Settings.Default.LatestSaleUnixTime = 0;
            lock (site.Posts)
            {
                site.Posts.Clear();
            }
            var synced = 0;
            EventHandler<DateTime> onSynced = (sender, time) => synced++;
            WELTERIXCmd.Instance.DataSynced += onSynced;

            await TradeSites.RunAsync("ParseAndUploadAsync", ServerRegion.NA);

            var api = new TTCAPI(Constants.NASiteUri);
            var guildOneID = (await api.GetGuildIDAsync("Guild One")).GuildID;
            var guildTwoID = (await api.GetGuildIDAsync("Guild Two")).GuildID;
            var trades = Read<ESOTradeEntry>(site, "/api/PC/Trade/PostAutoRecordedEntry");
            // The 122 accepted entries arrive in exactly two posts.
            Assert.Equal(2, site.Posts.Count(p => p.Key == "/api/PC/Trade/PostAutoRecordedEntry"));
            // Expected: 1001 to 1120, 1700 from Guild Two and own entry 2001. Uids 1500, 1501,
            // 1502, 0 and 1600 are filtered out.
            Assert.Equal(Enumerable.Range(1001, 120).Select(u => (long)u).Concat(new long[] { 1700, 2001 }),
                trades.Select(t => t.TradeAsset.Item.UID).OrderBy(u => u));
            // Of the two copies of 1001, the one found 30 s ago wins over the one found 60 s ago.
            Assert.Equal(Now - 30, trades.Single(t => t.TradeAsset.Item.UID == 1001).DiscoverUnixTime);
            Assert.All(trades.Where(t => t.TradeAsset.Item.UID < 1200), t => Assert.Equal(guildOneID, t.GuildID));
            var own = trades.Single(t => t.TradeAsset.Item.UID == 2001);
            Assert.Equal(guildTwoID, own.GuildID);
            Assert.Equal("@alice", own.PlayerID);
            // The own entry has no ExpireTime, so its expiry is LastFullScan plus one week: Now -
            // 200 + 604800.
            Assert.Equal(Now - 200 + 7 * 24 * 3600, own.ExpireUnixTime);
            // Listing 1600 has no ID, so it is sent only as an item link. Sale 3003 also has no ID
            // and appears in neither list.
            Assert.Equal(new[] { "|H0:item:1600|h|h" }, Read<string>(site, "/api/PC/Trade/RecordItemLinks"));
            var sales = Read<ESOSaleEntry>(site, "/api/PC/Trade/PostSaleEntry");
            // Sale 3001 appears twice, at 500 s and 600 s ago, and only the newer one is sent.
            // 3002, sold 90000 s ago, is dropped.
            Assert.Equal(3001, sales.Single().TradeAsset.Item.UID);
            Assert.Equal(Now - 500, sales.Single().SaleUnixTime);
            Assert.Equal(guildOneID, sales.Single().GuildID);
            Assert.Equal(2, site.Posts.Count(p => p.Key == "/api/PC/Trade/VerifyKioskLocation"));
            Assert.Equal(1, synced);

            Properties.Settings.Default.Reload();
            // The marks move to the newest discovery (Now - 30) and the newest sale (Now - 500).
            Assert.Equal(Now - 30, Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime);
            Assert.Equal(Now - 500, Properties.Settings.Default.LatestSaleUnixTime);

            var postsAfterFirstRun = site.Posts.Count;
            // The same file again: the saved marks now hold back every entry, so nothing is
            // posted, but DataSynced is still raised and synced reaches 2.
            await TradeSites.RunAsync("ParseAndUploadAsync", ServerRegion.NA);
            WELTERIXCmd.Instance.DataSynced -= onSynced;

            Assert.Equal(postsAfterFirstRun, site.Posts.Count);
            Assert.Equal(2, synced);
        }

        [Fact]
        public async Task AnAccountWithNoDataForTheRegionDoesNotStopTheOthers()
        {
            // Carol's account is EU with an empty EUData. It is inserted ahead of dave's, so the
            // parser meets it first.
            var otherRegionAccount = "[\"@carol\"] = { [\"$AccountWide\"] = { [\"ActualVersion\"] = 12, [\"ClientCulture\"] = \"en\", "
                + "[\"ServerRegion\"] = \"EU\", [\"Settings\"] = {}, [\"EUData\"] = {} } },\n";
            AddonTree.WriteSavedVariables(SavedVariables("@dave", "NA",
                "[\"Guilds\"] = { [\"Guild Four\"] = { [\"KioskLocationID\"] = 4, [\"LastFullScan\"] = " + (Now - 100) + ", [\"Entries\"] = {\n" + Item(5001, 5, "") + "} } },\n")
                .Replace("[\"Default\"] =\n{\n", "[\"Default\"] =\n{\n" + otherRegionAccount));
            Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime = 0;
            lock (TradeSites.NA.Posts)
            {
                TradeSites.NA.Posts.Clear();
            }

            await TradeSites.RunAsync("ParseAndUploadAsync", ServerRegion.NA);

            // Dave's NA entry is still sent, and its LastFullScan becomes the discovery mark.
            Assert.Equal(5001, Read<ESOTradeEntry>(TradeSites.NA, "/api/PC/Trade/PostAutoRecordedEntry").Single().TradeAsset.Item.UID);
            Properties.Settings.Default.Reload();
            Assert.Equal(Now - 100, Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime);
        }

        [Fact]
        public async Task RefusedPostSaysTheClientIsOutOfDate()
        {
            AddonTree.WriteSavedVariables(SavedVariables("@bob", "EU",
                "[\"AutoRecordEntries\"] = { [\"Guilds\"] = { [\"Guild Three\"] = { [\"KioskLocationID\"] = 3, [\"LastUpdate\"] = " + Now
                + ", [\"PlayerListings\"] = { [\"@seller\"] = {\n" + Listing(4001, 4, 60, 3600) + "} } } } },\n[\"Guilds\"] = {},\n"));
            Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime = 0;
            // The EU site is shared and static, so the refusal is switched off again in finally.
            TradeSites.EU.RefusePosts = true;
            try
            {
                var messages = await TradeSites.RunAsync("ParseAndUploadAsync", ServerRegion.EU);

                // A refused post must surface as an error saying the client is out of date, and no
                // success message may follow.
                Assert.Contains(messages, m => m.Text == Resources.StringResource.ErrorClientOutOfDate && m.MessageType == MessageType.Error);
                Assert.DoesNotContain(messages, m => m.MessageType == MessageType.Success);
            }
            finally
            {
                TradeSites.EU.RefusePosts = false;
            }
        }
    }
}
