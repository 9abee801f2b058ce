/*
 * Represents a guild store listing seen by the client, with discovery and expiry times. Entries
 * are built from two Lua sources: recorded listings of other players, and the player's own
 * listings. Auto entries take their times from each Lua record, while self entries in one guild
 * all share the guild's last full scan time. IsEntryEqual matches by guild and trade asset only,
 * so the same asset listed by different players counts as equal.
 */
using MeldeTro.LuaModels;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeTro.JsonModels {
    [DataContract]
    public class ESOTradeEntry {
        /// <summary>
        /// ID has no DataMember attribute, so it is left out of serialization.
        /// </summary>
        public long? ID { get; set; }
        [DataMember]
        public ESOTradeAsset TradeAsset { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string GuildName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? GuildKioskLocationID { get; set; }
        [DataMember]
        public long DiscoverUnixTime { get; set; }
        [DataMember]
        public long ExpireUnixTime { get; set; }
        [DataMember]
        public string PlayerID { get; private set; }
        [DataMember]
        public int GuildID { get; set; }

        public ESOTradeEntry() {

        }

        /// <summary>
        /// Protected, so code outside this type and its subclasses gets entries from the two parse
        /// methods or the parameterless constructor.
        /// </summary>
        protected ESOTradeEntry(TradeAssetLuaModel tradeAssetLuaModel, string playerID, int guildID, int? guildKioskLocationID, long discoverTime, long expireTime)
            :base() {
            this.TradeAsset = new ESOTradeAsset(tradeAssetLuaModel);
            this.GuildID = guildID;
            this.GuildKioskLocationID = guildKioskLocationID;
            this.DiscoverUnixTime = discoverTime;
            this.ExpireUnixTime = expireTime;
            this.PlayerID = playerID;
        }

        /// <summary>
        /// PlayerID, kiosk location and both timestamps are ignored here.
        /// </summary>
        public bool IsEntryEqual(ESOTradeEntry other) {
            return this.GuildID == other.GuildID && this.TradeAsset.IsAssetEqual(other.TradeAsset);
        }

        /// <summary>
        /// Yields one entry per Lua record, player by player; a guild with no player keys gives an
        /// empty list.
        /// </summary>
        public static IEnumerable<ESOTradeEntry> ParseFromAutoLua(AutoGuildLuaModel autoGuildLuaNode, int guildID) {
            List<ESOTradeEntry> entries = new List<ESOTradeEntry>();
            Dictionary<string, List<AutoListEntryLuaModel>> playerAutoEntries = autoGuildLuaNode.PlayerListings;
            foreach (string playerID in playerAutoEntries.Keys) {
                foreach (AutoListEntryLuaModel autoListEntryLuaModel in playerAutoEntries[playerID]) {
                    // Parse item id and traits
                    ESOTradeEntry entry = new ESOTradeEntry(autoListEntryLuaModel, playerID, guildID, autoGuildLuaNode.KioskLocationID, autoListEntryLuaModel.DiscoverTime, autoListEntryLuaModel.ExpireTime);
                    entries.Add(entry);
                }
            }
            return entries;
        }

        // Time are computed already since the Guild LastAction timestamp never changes unlike the auto record
        public static IEnumerable<ESOTradeEntry> ParseFromSelfLua(SelfGuildLuaModel luaModel, string playerID, int guildID) {
            List<ESOTradeEntry> entries = new List<ESOTradeEntry>();
            foreach (TradeAssetLuaModel selfEntryLuaModel in luaModel.Entries) {
                long time = luaModel.LastFullScan;
                // Expiry is seven days after the scan: 7 * 24 * 3600 = 604800 seconds, so a
                // LastFullScan of 1000000 gives an ExpireUnixTime of 1604800.
                ESOTradeEntry entry = new ESOTradeEntry(selfEntryLuaModel, playerID, guildID, luaModel.KioskLocationID, time, time + 7 * 24 * 3600);
                entries.Add(entry);
            }
            return entries;
        }
    }
}
