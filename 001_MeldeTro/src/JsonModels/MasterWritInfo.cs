/*
 * Holds the requirements of a master writ copied from its Lua model, and offers an emptiness check
 * and a field-by-field comparison. The constructor sorts the required potion effect ids in place.
 * This lets IsWritInfoEqual compare them in order with SequenceEqual. In the comparison a null
 * array and an empty array count as the same, while a null array and a non-empty one do not.
 */
using MeldeTro.LuaModels;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace MeldeTro.JsonModels {
    [DataContract]
    public class MasterWritInfo {
        [DataMember(EmitDefaultValue = false)]
        public int? RequiredItemID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? RequiredQualityID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? RequiredTraitID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? RequiredSetID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? RequiredStyleID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int?[] RequiredPotionEffectIDs { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? NumVoucher { get; set; }

        public MasterWritInfo() {

        }

        public MasterWritInfo(MasterWritInfoLuaModel luaModel) {
            this.RequiredItemID = luaModel.RequiredItemID;
            this.RequiredQualityID = luaModel.RequiredQualityID;
            this.RequiredTraitID = luaModel.RequiredTraitID;
            this.RequiredSetID = luaModel.RequiredSetID;
            this.RequiredStyleID = luaModel.RequiredStyleID;
            // The array is assigned by reference, so the sort below also reorders the Lua model's
            // array.
            this.RequiredPotionEffectIDs = luaModel.RequiredPotionEffectIDs;
            this.NumVoucher = luaModel.NumVoucher;
            // We sort it to have consistent behavior
            if (this.RequiredPotionEffectIDs != null) {
                Array.Sort(this.RequiredPotionEffectIDs);
            }
        }

        public bool IsEmpty {
            get {
                // True only when every requirement is null, with an empty potion effect array
                // counted as absent; for example, setting just NumVoucher = 3 gives false.
                return this.RequiredItemID == null 
                    && (this.RequiredPotionEffectIDs == null || this.RequiredPotionEffectIDs.Length == 0)
                    && this.RequiredQualityID == null
                    && this.RequiredSetID == null
                    && this.RequiredStyleID == null
                    && this.RequiredTraitID == null
                    && this.NumVoucher == null;
            }
        }
        public bool IsWritInfoEqual(MasterWritInfo other) {
            bool isEqual = other.RequiredItemID == this.RequiredItemID
                && other.RequiredQualityID == this.RequiredQualityID
                && other.RequiredTraitID == this.RequiredTraitID
                && other.RequiredSetID == this.RequiredSetID
                && other.RequiredStyleID == this.RequiredStyleID
                && other.NumVoucher == this.NumVoucher;
            // With both arrays present, they must hold the same ids in the same sorted order:
            // [1,4] against [1,4] is equal, [1,4] against [1] is not.
            if (other.RequiredPotionEffectIDs != null && this.RequiredPotionEffectIDs != null) {
                isEqual = isEqual && other.RequiredPotionEffectIDs.SequenceEqual(this.RequiredPotionEffectIDs);
            }
            else if ((other.RequiredPotionEffectIDs != null && other.RequiredPotionEffectIDs.Length != 0)
                || this.RequiredPotionEffectIDs != null && this.RequiredPotionEffectIDs.Length != 0) {
                // Reached when one side is null and the other holds at least one id; null against
                // an empty array keeps the earlier result.
                isEqual = false;
            }
            return isEqual;
        }
    }
}
