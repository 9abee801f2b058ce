/*
 * Item fields read from Lua saved data; TradeAssetLuaModel adds amount and total price, and it is
 * the input ESOItem and ESOTradeAsset are built from.
 */
namespace MeldeTro.LuaModels {
    public class ItemLuaModel {
        public int? ID { get; set; }
        public long UID { get; set; }
        public int? TraitID { get; set; }
        public int? Category2IDOverWrite { get; set; }
        public int?[] PotionEffects { get; set; }
        public int Level { get; set; }
        public string ItemLink { get; set; }
        public int QualityID { get; set; }
        public int ItemType { get; set; }
        public string Name { get; set; }
        public MasterWritInfoLuaModel MasterWritInfo { get; set; }
    }

    public class TradeAssetLuaModel : ItemLuaModel {
        public int Amount { get; set; }
        public int TotalPrice { get; set; }
    }
}
