using MeldeTro;

namespace MeldeTro.JsonModels {
    /// <summary>
    /// Result holding the numeric guild ID that the other models carry.
    /// </summary>
    public class GetGuildIDResult : RequestResult {
        // For both add guild and get Guilds. Shall be the same
        public int GuildID { get; set; }
    }
}
