using MeldeTro.LuaModels;
using System;
using System.Runtime.Serialization;

namespace MeldeTro.JsonModels {
    /// <summary>
    /// Upload form of one item; Name has no DataMember, so it is never sent.
    /// </summary>
    [DataContract]
    public class ESOItem {
        public string Name { get; set; }
        [DataMember]
        public string ItemLink { get; set; }
        // ID for specific potion effect and certain item
        [DataMember]
        public int? ID { get; set; }
        // Unique ID for items, available per 24H
        [DataMember]
        public long UID { get; set; }
        [DataMember]
        public int QualityID { get; set; }
        /*
        Used for cross listing items into multiple category
        We do not use this for now. But this may be useful in the future when advanced reading is used to detect item category.
        */
        [DataMember(EmitDefaultValue = false)]
        public int? Category2IDOverWrite { get; set; }
        // Used by furnishing and armor to denote trait
        [DataMember(EmitDefaultValue = false)]
        public int? TraitID { get; set; }
        // Written in sequential order
        [DataMember(EmitDefaultValue = false)]
        public int?[] PotionEffectIDs { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public MasterWritInfo MasterWritInfo { get; set; }

        // Total skill line and rank level. No usage for now.
        [DataMember]
        public int LevelTotal { get; set; }

        public ESOItem() {

        }

        /// <summary>
        /// Copies the Lua item field by field; Level becomes LevelTotal.
        /// </summary>
        public ESOItem(TradeAssetLuaModel luaModel) {
            this.ItemLink = luaModel.ItemLink;
            this.Name = luaModel.Name;
            this.ID = luaModel.ID;
            this.UID = luaModel.UID;
            this.QualityID = luaModel.QualityID;
            this.Category2IDOverWrite = luaModel.Category2IDOverWrite;
            this.TraitID = luaModel.TraitID;
            this.LevelTotal = luaModel.Level;
            // Potion effects are always ordered index number.
            this.PotionEffectIDs = luaModel.PotionEffects;
            if (this.PotionEffectIDs != null) {
                // Sorting lets item comparison on the other side ignore the order the add-on
                // wrote, e.g. {7, 3} and {3, 7} both go up as {3, 7}.
                Array.Sort(this.PotionEffectIDs);
            }
            if (luaModel.MasterWritInfo != null) {
                this.MasterWritInfo = new MasterWritInfo(luaModel.MasterWritInfo);
            }
        }

        /// <summary>
        /// Only UID is compared, so two items with equal UID count as equal even if other fields
        /// differ.
        /// </summary>
        public bool IsItemEqual(ESOItem other) {
            return this.UID == other.UID;
        }
    }
}
