/*
 * Represents one completed sale as a serializable record, and builds such records from the parsed
 * Lua sale history of a guild. ParseFromLua walks every player key and each sale entry under it.
 * It wraps each entry in an ESOSaleEntry carrying the player, the guild id, the guild's kiosk
 * location and the sale time. Asset data is copied through ESOTradeAsset, which in turn builds the
 * ESOItem.
 */
using MeldeTro.LuaModels;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeTro.JsonModels {
    [DataContract]
    public class ESOSaleEntry {
        [DataMember]
        public ESOTradeAsset TradeAsset { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? GuildKioskLocationID { get; set; }
        [DataMember]
        public long SaleUnixTime { get; set; }
        [DataMember]
        public string PlayerID { get; private set; }
        [DataMember]
        public int GuildID { get; set; }

        public ESOSaleEntry() {

        }

        /// <summary>
        /// Protected, so code outside this type and its subclasses gets entries from ParseFromLua
        /// or the parameterless constructor; PlayerID's private setter is written only here and by
        /// the data contract serializer.
        /// </summary>
        protected ESOSaleEntry(TradeAssetLuaModel tradeAssetLuaModel, string playerID, int guildID, int? guildKioskLocationID, long saleTime)
            : base() {
            this.TradeAsset = new ESOTradeAsset(tradeAssetLuaModel);
            this.GuildID = guildID;
            this.GuildKioskLocationID = guildKioskLocationID;
            this.SaleUnixTime = saleTime;
            this.PlayerID = playerID;
        }

        /// <summary>
        /// Takes a listing entry, not a sale entry, and also requires the same PlayerID, unlike
        /// ESOTradeEntry.IsEntryEqual.
        /// </summary>
        public bool IsEntryEqual(ESOTradeEntry other) {
            return this.GuildID == other.GuildID && this.PlayerID == other.PlayerID && this.TradeAsset.IsAssetEqual(other.TradeAsset);
        }

        /// <summary>
        /// Returns an empty list when PlayerListings has no keys; a null PlayerListings throws at
        /// the Keys access.
        /// </summary>
        public static IEnumerable<ESOSaleEntry> ParseFromLua(SaleHistoryGuildLuaModel saleGuildLuaNode, int guildID) {
            List<ESOSaleEntry> entries = new List<ESOSaleEntry>();
            Dictionary<string, List<SaleHistoryEntryLuaModel>> playerSaleEntries = saleGuildLuaNode.PlayerListings;
            foreach (string playerID in playerSaleEntries.Keys) {
                // A SaleHistoryEntryLuaModel is a TradeAssetLuaModel, so it is passed directly as
                // the asset source.
                foreach (SaleHistoryEntryLuaModel saleHistoryLuaModel in playerSaleEntries[playerID]) {
                    // Parse item id and traits
                    ESOSaleEntry entry = new ESOSaleEntry(saleHistoryLuaModel, playerID, guildID, saleGuildLuaNode.KioskLocationID, saleHistoryLuaModel.SaleTime);
                    entries.Add(entry);
                }
            }
            return entries;
        }
    }
}
