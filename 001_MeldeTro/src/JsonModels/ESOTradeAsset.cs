/*
 * Pairs an item with its stack amount and total price, built from a Lua trade asset; IsAssetEqual
 * needs item UID, amount and total price all to match.
 */
using MeldeTro.LuaModels;
using System.Runtime.Serialization;

namespace MeldeTro.JsonModels {
    [DataContract]
    public class ESOTradeAsset {
        [DataMember]
        public ESOItem Item { get; set; }
        [DataMember]
        public int Amount { get; set; }
        [DataMember]
        public int TotalPrice { get; set; }

        public ESOTradeAsset() {

        }

        public ESOTradeAsset(TradeAssetLuaModel luaModel) {
            this.Item = new ESOItem(luaModel);
            this.Amount = luaModel.Amount;
            this.TotalPrice = luaModel.TotalPrice;
        }

        public bool IsAssetEqual(ESOTradeAsset other) {
            return this.Item.IsItemEqual(other.Item) && other.Amount == this.Amount && other.TotalPrice == this.TotalPrice;
        }
    }
}
