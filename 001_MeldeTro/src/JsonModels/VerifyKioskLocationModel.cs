/*
 * Carries a guild id, its kiosk location, which may be null, and a timestamp; the parameterless
 * constructor leaves defaults and the other sets all three.
 */
namespace MeldeTro.JsonModels {
    public class VerifyKioskLocationModel {
        public int GuildID { get; set; }
        public int? GuildKioskLocationID { get; set; }
        public long Timestamp { get; set; }
        public VerifyKioskLocationModel() {

        }

        public VerifyKioskLocationModel(int guildID, int? guildKioskLocationID, long timestamp) {
            this.GuildID = guildID;
            this.GuildKioskLocationID = guildKioskLocationID;
            this.Timestamp = timestamp;
        }
    }
}
