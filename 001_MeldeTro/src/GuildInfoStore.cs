/*
 * Tracks the latest kiosk location ID seen for each guild and which guilds changed since the last
 * read. RecordKioskLocationID keeps only the newest value by timestamp. GetAndResetUpdatedGuilds
 * hands out the changed entries and clears the change set, but it keeps the stored values so later
 * calls still compare against them.
 */
using System;
using System.Collections.Generic;

namespace MeldeTro
{
    public class GuildInfoStore
    {
        private Dictionary<int, Tuple<int?, long>> _guildIDKioskLocationIDDict;
        private HashSet<int> _updatedGuilds;

        public GuildInfoStore()
        {
            _guildIDKioskLocationIDDict = new Dictionary<int, Tuple<int?, long>>();
            _updatedGuilds = new HashSet<int>();
        }

        public void RecordKioskLocationID(int guildID, int? kioskLocationID, long timestamp)
        {
            if (!_guildIDKioskLocationIDDict.ContainsKey(guildID))
            {
                // New entry, set as is.
                _guildIDKioskLocationIDDict.Add(guildID, new Tuple<int?, long>(kioskLocationID, timestamp));
                _updatedGuilds.Add(guildID);
                return;
            }

            var storedValue = _guildIDKioskLocationIDDict[guildID];
            // Equal timestamps are discarded too. For example, after (location 10, time 200), a
            // call with time 150 or time 200 changes nothing.
            if (timestamp <= storedValue.Item2)
            {
                // This is actually an older value than recorded. Discard it.
                return;
            }

            // A newer timestamp with the same ID updates the stored time but does not flag the
            // guild. Null to null counts as the same ID.
            if (storedValue.Item1 != kioskLocationID)
            {
                _updatedGuilds.Add(guildID);
            }

            _guildIDKioskLocationIDDict[guildID] = new Tuple<int?, long>(kioskLocationID, timestamp);
        }

        public Dictionary<int, Tuple<int?, long>> GetAndResetUpdatedGuilds()
        {
            var updatedDict = new Dictionary<int, Tuple<int?, long>>();
            foreach(var guildID in _updatedGuilds)
            {
                updatedDict.Add(guildID, _guildIDKioskLocationIDDict[guildID]);
            }
            _updatedGuilds.Clear();
            return updatedDict;
        }
    }

}
