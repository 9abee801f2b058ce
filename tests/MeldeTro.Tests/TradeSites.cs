using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using TradeSite;

namespace MeldeTro.Tests
{
    /// <summary>
    /// The stand-in sites at the addresses that AddonTree sets, and the client's own steps
    /// reached by reflection (InitializeAsync names WPF types and cannot run under Mono).
    /// </summary>
    public static class TradeSites
    {
        public static readonly string NADataFolder = Path.Combine(AddonTree.Root, "SiteNA");
        public static readonly string EUDataFolder = Path.Combine(AddonTree.Root, "SiteEU");
        public static readonly TradeSiteServer NA = Start(Constants.NASiteUri, NADataFolder);
        public static readonly TradeSiteServer EU = Start(Constants.EUSiteUri, EUDataFolder);

        private static TradeSiteServer Start(Uri address, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            var server = new TradeSiteServer(address.ToString(), dataFolder);
            server.Start();
            return server;
        }

        public static WELTERIXClient Client(ServerRegion region)
        {
            var clients = (Dictionary<ServerRegion, WELTERIXClient>)typeof(WELTERIXCmd)
                .GetField("_regionClientDict", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(WELTERIXCmd.Instance);
            return clients[region];
        }

        /// <summary>
        /// Runs one of WELTERIXCmd's private steps (ParseAndUploadAsync, UpdatePriceTableAsync) and
        /// returns the log messages it sent.
        /// </summary>
        public static async Task<List<ConsoleMessage>> RunAsync(string step, ServerRegion region)
        {
            var messages = new List<ConsoleMessage>();
            EventHandler<ConsoleMessage> handler = (sender, message) => messages.Add(message);
            WELTERIXCmd.Instance.MessageReceived += handler;
            try
            {
                await (Task)typeof(WELTERIXCmd)
                    .GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(WELTERIXCmd.Instance, new object[] { Client(region) });
            }
            finally
            {
                WELTERIXCmd.Instance.MessageReceived -= handler;
            }
            return messages;
        }
    }
}
