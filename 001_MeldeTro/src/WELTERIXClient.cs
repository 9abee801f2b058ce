using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldeTro.JsonModels;

namespace MeldeTro
{
    // WELTERIX client class - used for communication with the WELTERIX server.
    public class WELTERIXClient
    {
        // Our API
        public readonly TTCAPI API;

        // Our guild store - for tracking guild information.
        public readonly GuildInfoStore GuildInfoStore;

        // Our server region.
        public readonly ServerRegion ServerRegion;

        /// <summary>
        /// Cache of guild name to ID; keys compare case-sensitively, so differently cased names are
        /// looked up separately.
        /// </summary>
        public readonly Dictionary<string, int> GuildNameIDDict;

        // Constructor.
        public WELTERIXClient(ServerRegion serverRegion)
        {
            // Only NA and EU map to a site address, so Unknown is rejected before any state is
            // built.
            if (serverRegion == ServerRegion.Unknown)
            {
                throw new ArgumentException("Server region unknown");
            }
            else
            {
                ServerRegion = serverRegion;
            }

            // Create our API
            Uri siteUri = (serverRegion == ServerRegion.NA ? Constants.NASiteUri : Constants.EUSiteUri);

            GuildInfoStore = new GuildInfoStore();
            this.GuildNameIDDict = new Dictionary<string, int>();

            API = new TTCAPI(siteUri);
        }

        // Gets the ID for the given guild name.
        public async Task<int> GetGuildIDAsync(string guildName)
        {
            // First, check the cache for the GuildID
            if (this.GuildNameIDDict.ContainsKey(guildName)) { 
                return this.GuildNameIDDict[guildName];
            }

            // Otherwise, we'll have to pass this off to our API.
            GetGuildIDResult result = await this.API.GetGuildIDAsync(guildName);

            // Only successful lookups are cached; if the API call throws, nothing is stored and
            // the next call retries.
            this.GuildNameIDDict[guildName] = result.GuildID;

            return result.GuildID;
        }

        // Verifies any updated guild/kiosk IDs with the server.
        public async Task VerifyGuildKioskIDAsync()
        {
            // The store resets its updated set as it returns it, so guilds marked updated after
            // this call go into the next batch, and a failed call below drops the rest of this
            // batch.
            Dictionary<int, Tuple<int?, long>> updatedGuilds = this.GuildInfoStore.GetAndResetUpdatedGuilds();

            foreach (int guildID in updatedGuilds.Keys)
            {
                Tuple<int?, long> guildInfo = updatedGuilds[guildID];
                VerifyKioskLocationModel verifyModel = new VerifyKioskLocationModel(guildID, guildInfo.Item1, guildInfo.Item2);
                // Awaited one at a time, so verifications reach the server in sequence and an
                // exception stops the loop.
                await this.API.VerifyKioskLocationAsync(verifyModel);
            }
        }
    }
}
