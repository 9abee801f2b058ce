/*
 * Describes the shape of the saved variables table the client reads. For each account, the
 * $AccountWide node holds settings, region, culture and separate NA and EU data. Each data node
 * has the player's own guild listings, recorded listings of others grouped by guild and then by
 * player, and sale history grouped the same way. ESOTradeEntry and ESOSaleEntry walk these nodes
 * to produce their records.
 */
using Lua;
using System.Collections.Generic;

/**
 * Lua models that mapped to ESO Lua table.
 */
namespace MeldeTro.LuaModels {
	public class AccountLuaModel {
        /// <summary>
        /// The Lua key begins with a dollar sign, which a C# name cannot hold, so LuaMember maps it
        /// to AccountWide.
        /// </summary>
        [LuaMember(Name = "$AccountWide")]
        public AccountWideLuaModel AccountWide { get; set; }
    }

    public class AccountWideLuaModel {
        public SettingsLuaModel Settings { get; set; }
        /// <summary>
        /// The initializer makes Unknown the value when nothing sets it; without it the value would
        /// be NA, the enum's zero.
        /// </summary>
        public ServerRegion ServerRegion { get; set; } = ServerRegion.Unknown;
        public int ActualVersion { get; set; }
        public string ClientCulture { get; set; }
        public DataLuaModel NAData { get; set; }
        public DataLuaModel EUData { get; set; }
    }

    public class AutoGuildLuaModel {
        public Dictionary<string, List<AutoListEntryLuaModel>> PlayerListings { get; set; }
        public int? KioskLocationID { get; set; }

        // For client to calculate
        public long LastUpdate { get; set; }
    }

    public class AutoListEntryLuaModel : TradeAssetLuaModel {
        // Guild LastAuction time + elapsed since scan time.
        public long ExpireTime { get; set; }
        public long DiscoverTime { get; set; }
    }

    public class AutoRecordEntriesLuaModel {
        public Dictionary<string, AutoGuildLuaModel> Guilds { get; set; }
    }

    public class DataLuaModel {
        public Dictionary<string, SelfGuildLuaModel> Guilds { get; set; }
        public AutoRecordEntriesLuaModel AutoRecordEntries { get; set; }
        public SaleHistoryEntriesLuaModel SaleHistoryEntries { get; set; }
    }

    public class MasterWritInfoLuaModel {
        public int? RequiredItemID { get; set; }
        public int? RequiredQualityID { get; set; }
        public int? RequiredTraitID { get; set; }
        public int? RequiredSetID { get; set; }
        public int? RequiredStyleID { get; set; }
        public int?[] RequiredPotionEffectIDs { get; set; }
        public int? NumVoucher { get; set; }
    }

    public class SaleHistoryEntriesLuaModel {
        public Dictionary<string, SaleHistoryGuildLuaModel> Guilds { get; set; }
    }

    public class SaleHistoryEntryLuaModel : TradeAssetLuaModel {
        public long SaleTime { get; set; }
    }

    public class SaleHistoryGuildLuaModel {
        public Dictionary<string, List<SaleHistoryEntryLuaModel>> PlayerListings { get; set; }
        public int? KioskLocationID { get; set; }
    }

    public class SelfGuildLuaModel {
        public int? KioskLocationID { get; set; }
        public List<TradeAssetLuaModel> Entries { get; set; }

        // For client to calculate
        public long LastUpdate { get; set; }
        /// <summary>
        /// ESOTradeEntry.ParseFromSelfLua uses this as the discover time of every entry in the
        /// guild and adds seven days for expiry.
        /// </summary>
        public long LastFullScan { get; set; }
    }

    public class SavedVarModel {
        public Dictionary<string, AccountLuaModel> Default { get; set; }
    }

    public class SettingsLuaModel {
        public bool EnableAutoRecordStoreEntries;
        public bool EnableSelfEntriesUpload;
    }
}
