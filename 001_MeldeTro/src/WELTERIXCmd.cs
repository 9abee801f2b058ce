/*
 * Runs a background uploader that checks the server for a newer client and keeps a regional price
 * table in the addon folder current. It then parses the game's saved-variables Lua file and posts
 * trade, sale and item-link records to the server for the detected region. InitializeAsync drives
 * the first pass. After it, a FileSystemWatcher on the saved-variables file and a two-hour timer
 * re-enter the same paths. ParseAndUploadAsync is serialized by a one-slot semaphore, and two
 * persisted settings act as watermarks so entries already posted are filtered out later. Progress
 * reaches the UI through IsBusy, Status, their change events and messages that are raised at once
 * or buffered.
 */
using Lua;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace MeldeTro
{
    /// <summary>
    /// Process-wide coordinator reached only through Instance; the constructor is private and the
    /// static constructor creates the single object.
    /// </summary>
    public class WELTERIXCmd
    {
        private WELTERIXCmd()
        {
            // Initial and maximum count of one make the semaphore a mutual-exclusion lock for
            // ParseAndUploadAsync, which may be entered from startup, the file watcher and
            // overlapping change events.
            _updateTradeListLock = new SemaphoreSlim(1, 1);
            _messageBuffer = new Queue<ConsoleMessage>();

            // Only NA and EU get clients, so looking up ServerRegion.Unknown would throw
            // KeyNotFoundException; every caller checks for Unknown before indexing.
            _regionClientDict = new Dictionary<ServerRegion, WELTERIXClient>();
            _regionClientDict[ServerRegion.NA] = new WELTERIXClient(ServerRegion.NA);
            _regionClientDict[ServerRegion.EU] = new WELTERIXClient(ServerRegion.EU);
        }

        /// <summary>
        /// The watcher is created only in InitializeAsync, so it may still be null here if
        /// initialization never reached that point.
        /// </summary>
        ~WELTERIXCmd()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
            }
        }

        #region Properties

        public static WELTERIXCmd Instance { get; private set; }

        public bool IsBusy { get; private set; }

        public string Status { get; private set; }

        /// <summary>
        /// Region whose price table was last refreshed; it starts as Unknown, so the first region
        /// change seen by the file watcher differs from it.
        /// </summary>
        private ServerRegion priceTableRegion = ServerRegion.Unknown;

        private FileSystemWatcher _watcher;
        private SemaphoreSlim _updateTradeListLock;
        private Queue<ConsoleMessage> _messageBuffer;
        /// <summary>
        /// Set by RequestStop and read between upload batches; nothing shown sets it back to false,
        /// so once set every later pass skips all batch posting.
        /// </summary>
        private bool _isStopping;
        private Dictionary<ServerRegion, WELTERIXClient> _regionClientDict;

        #endregion

        #region Event Handlers

        public event EventHandler<bool> IsBusyChanged;

        public event EventHandler<string> StatusChanged;

        public event EventHandler<ConsoleMessage> MessageReceived;

        public event EventHandler<DateTime> DataSynced;

        #endregion

        #region Static Constructors

        static WELTERIXCmd()
        {
            WELTERIXCmd.Instance = new WELTERIXCmd();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Does not cancel a request already in flight; ParseAndUploadAsync notices the flag only
        /// before starting each batch.
        /// </summary>
        public void RequestStop()
        {
            _isStopping = true;
        }

        /// <summary>
        /// The order matters: the version check runs first because it may exit the process, then
        /// the current region's price table is refreshed before its saved data is uploaded, and
        /// only then do the watcher and timer start re-entering those paths.
        /// </summary>
        public async void InitializeAsync()
        {
            UpdateStatus(Resources.StringResource.Ready);

            await CheckForUpdateAsync();
            var serverRegion = Util.GetServerRegion();
            if (serverRegion == ServerRegion.Unknown)
            {
                // The watcher below still starts, so the first save that names a region is parsed.
                SendMessage(Resources.StringResource.ErrorUnableToDetectServerRegion, MessageType.Error);
            }
            else
            {
                var client = _regionClientDict[serverRegion];
                // Awaiting the price table before parsing means the first upload runs with the
                // region's table already downloaded or confirmed current.
                await UpdatePriceTableAsync(client);

                await ParseAndUploadAsync(client);
            }

            SendMessage("WELTERIX localization google sheet (https://sheet.example/localization)");

            // Only LastWrite changes to the one saved-variables file raise Changed, which hands
            // off to SavedVarFile_Changed.
            _watcher = new FileSystemWatcher();
            _watcher.Path = Constants.SavedVariableDirectory;
            _watcher.Filter = Constants.SavedVariableFileName;
            _watcher.NotifyFilter = NotifyFilters.LastWrite;
            _watcher.Changed += SavedVarFile_Changed;
            _watcher.EnableRaisingEvents = true;

            // 1000 × 2 × 60 × 60 = 7,200,000 ms, so the price table is rechecked every two hours;
            // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread.
            Timer timer = new Timer(1000 * 2 * 60 * 60);
            timer.Elapsed += PriceTableTimerElapsed;
            timer.Start();
        }

        /// <summary>
        /// Drains the buffer under the same lock SendMessage uses, so a message is returned by
        /// exactly one call and none are added between the copy and the clear.
        /// </summary>
        public IEnumerable<ConsoleMessage> ReadBuffer()
        {
            ConsoleMessage[] bufferArray;
            lock (_messageBuffer)
            {
                bufferArray = _messageBuffer.ToArray();
                _messageBuffer.Clear();
            }
            return bufferArray;
        }

        #endregion

        #region Private Methods (Helpers)

        private void SendMessage(string msg)
        {
            this.SendMessage(msg, MessageType.Normal);
        }

        /// <summary>
        /// With a subscriber attached, messages go straight to it; otherwise they queue until
        /// ReadBuffer is called.
        /// </summary>
        private void SendMessage(string msg, MessageType msgType)
        {
            ConsoleMessage consoleMsg = new ConsoleMessage(msg, msgType);

            if (this.MessageReceived != null)
            {
                MessageReceived.Invoke(this, consoleMsg);
            }
            else
            {
                lock (_messageBuffer) 
                {
                    _messageBuffer.Enqueue(consoleMsg);
                    // Keeps at most MessageListMaxCount messages by dropping the oldest one after
                    // each overflowing enqueue.
                    if (_messageBuffer.Count > Constants.MessageListMaxCount)
                    {
                        _messageBuffer.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Ends in one of four ways: it returns when the client is current, exits with code 1 when
        /// the server is unreachable, exits with code 0 when the user declines or after launching
        /// the updater, or exits with code 2 when the updater file is missing.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            UpdateStatus(Resources.StringResource.MsgConnectingToServer);
            // The version check always uses the NA client, whatever region the game is set to.
            var client = _regionClientDict[ServerRegion.NA];

            bool isSuccess = false;
            JsonModels.GetClientVersionResult result = null;

            // Up to ten attempts with a blocking ten-second sleep after each failure, so total
            // waiting before giving up is about 100 seconds plus request time; a success breaks
            // out at once.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    result = await client.API.GetTradeClientVersionAsync();
                    isSuccess = true;
                }
                catch (Exception ex)
                {
                    Util.LogError(ex);
                    SendMessage(Resources.StringResource.ErrorCantConnectToServer, MessageType.Warning);
                    System.Threading.Thread.Sleep(10000);
                    continue;
                }
                break;
            }

            if (!isSuccess)
            {
                System.Windows.MessageBox.Show(Resources.StringResource.ErrorCantConnectToServer);
                Environment.Exit(1);
            }

            var currentAssembly = Assembly.GetExecutingAssembly();
            var resourceName = "MeldeTro.Updater";
            var includedFiles = new string[] { "AutoUpdate.exe", "AutoUpdate.exe.config" };

            if (new Version(result.ClientVersion) > currentAssembly.GetName().Version)
            {
                var dialogResult = System.Windows.MessageBox.Show(
                    Resources.StringResource.MsgLatestVersionRequired,
                    Resources.StringResource.Update,
                    System.Windows.MessageBoxButton.YesNo);

                if (dialogResult != System.Windows.MessageBoxResult.Yes)
                {
                    Environment.Exit(0);
                }

                Directory.CreateDirectory(Constants.UpdaterDir);

                foreach (var f in includedFiles)
                {
                    // Resource names are built as "MeldeTro.Updater." plus the file name.
                    // FileMode.Create overwrites any copy left from an earlier update.
                    using (var stream = currentAssembly.GetManifestResourceStream(String.Format("{0}.{1}", resourceName, f)))
                    {
                        using (var outFile = new FileStream(Path.Combine(Constants.UpdaterDir, f), FileMode.Create))
                        {
                            stream.CopyTo(outFile);
                        }
                    }
                }

                if (!File.Exists(Constants.UpdaterPath))
                {
                    System.Windows.MessageBox.Show(Resources.StringResource.ErrorUpdaterMissing);
                    Environment.Exit(2);
                }

                // Passes this process's ID so the launched updater can identify the process it
                // replaces; this process then exits immediately.
                Process.Start(Constants.UpdaterPath, String.Format("ParentProcessID={0}", Process.GetCurrentProcess().Id));                    
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Reads only the first line, expecting a form such as "--Version = 42", which yields 42;
        /// any other first line yields 0, which makes any server version count as newer.
        /// </summary>
        private int ReadVersionFromFile(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                var line = reader.ReadLine();
                if (line.StartsWith("--Version = "))
                {
                    return int.Parse(line.Replace("--Version = ", String.Empty));
                }
            }
            return 0;
        }

        /// <summary>
        /// The full package also carries the item lookup tables, while the price-only package
        /// carries just the price table; the archive is downloaded to a fixed name in the working
        /// directory.
        /// </summary>
        private async Task DownloadPriceTableAsync(WELTERIXClient client, bool isFullPackage)
        {
            var priceTableZipPath = isFullPackage ? "PriceTable.zip" : "PriceTableOnly.zip";

            try
            {
                await client.API.DownloadPriceTableAsync(priceTableZipPath, isFullPackage);

                // The old regional price table is removed first because ZipFile.ExtractToDirectory
                // without an overwrite option throws when a destination file already exists.
                if (client.ServerRegion == ServerRegion.NA)
                {
                    File.Delete(Constants.PriceTableNAPath);
                }
                else
                {
                    File.Delete(Constants.PriceTableEUPath);
                }

                if (isFullPackage)
                {
                    // Old lookup tables matching the pattern are cleared only for the full
                    // package, since only that archive brings replacements.
                    foreach (var filePath in Directory.GetFiles(Constants.AddonDirectory, Constants.ItemLookUpTablePattern))
                    {
                        File.Delete(filePath);
                    }
                }

                ZipFile.ExtractToDirectory(priceTableZipPath, Constants.AddonDirectory);
            }
            finally
            {
                // The downloaded archive is deleted even when download or extraction throws; the
                // exception still propagates to UpdatePriceTableAsync, which reports it.
                if (File.Exists(priceTableZipPath))
                {
                    File.Delete(priceTableZipPath);
                }
            }
        }

        /// <summary>
        /// Records the region first, so a failed refresh still counts as done for that region and
        /// the file watcher will not retry it until the region changes.
        /// </summary>
        private async Task UpdatePriceTableAsync(WELTERIXClient client)
        {
            this.priceTableRegion = client.ServerRegion;

            UpdateStatus(Resources.StringResource.MsgUpdatingItemPrice);
            UpdateIsBusy(true);

            string priceTablePath = string.Empty;
            if (client.ServerRegion == ServerRegion.NA && File.Exists(Constants.PriceTableNAPath))
            {
                priceTablePath = Constants.PriceTableNAPath;
            }
            else if (client.ServerRegion == ServerRegion.EU && File.Exists(Constants.PriceTableEUPath))
            {
                priceTablePath = Constants.PriceTableEUPath;
            }

            var currentPriceTableVersion = 0;
            // A missing local file leaves the version at 0, so any positive server version
            // triggers a download.
            if (priceTablePath != string.Empty && File.Exists(priceTablePath))
            {
                currentPriceTableVersion = ReadVersionFromFile(priceTablePath);
            }

            var currentItemLookupTableVersion = 0;
            if (File.Exists(Constants.ItemLookupTablePath))
            {
                currentItemLookupTableVersion = ReadVersionFromFile(Constants.ItemLookupTablePath);
            }

            try
            {
                var versionResult = await client.API.GetTradeClientVersionAsync();

                if (versionResult.IsSuccess)
                {
                    // A newer lookup table takes precedence because the full package includes the
                    // price table as well. For example, local lookup 5 and price 10 against server
                    // lookup 5 and price 12 gives a price-only download, and server lookup 6 gives
                    // the full package.
                    if (versionResult.ItemLookupTableVersion > currentItemLookupTableVersion)
                    {
                        await DownloadPriceTableAsync(client, isFullPackage: true);
                        SendMessage(Resources.StringResource.MsgUpdateItemPriceSuccess, MessageType.Success);
                    }
                    else if (versionResult.PriceTableVersion > currentPriceTableVersion)
                    {
                        await DownloadPriceTableAsync(client, isFullPackage: false);
                        SendMessage(Resources.StringResource.MsgUpdateItemPriceSuccess, MessageType.Success);
                    }
                    else
                    {
                        SendMessage(Resources.StringResource.MsgItemPriceNoUpdateNeeded, MessageType.Success);
                    }
                }
                else
                {
                    SendMessage(Resources.StringResource.MsgUpdateItemPriceFail, MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                SendMessage(Resources.StringResource.MsgUpdateItemPriceFail, MessageType.Error);
                Util.LogError(ex);
            }

            // Busy and status are reset after the try and catch, so they return to idle on both
            // success and reported failure.
            UpdateIsBusy(false);
            UpdateStatus(Resources.StringResource.Ready);
        }

        /// <summary>
        /// Posts one batch in a single call, then reports each entry by item name only after the
        /// whole batch is accepted.
        /// </summary>
        private async Task PostAutoRecordedEntryAsync(WELTERIXClient client, IEnumerable<JsonModels.ESOTradeEntry> entryModels)
        {
            if (entryModels.Count() == 0)
            {
                return;
            }
            UpdateStatus(Resources.StringResource.MsgPostingTrade);
            try
            {
                await client.API.PostAutoRecordedEntryAsync(entryModels);
                foreach (var entry in entryModels)
                {
                    SendMessage(
                        String.Format(
                            Resources.StringResource.MsgPostTradeSuccess,
                            entry.TradeAsset.Item.Name),
                        MessageType.Success);
                }
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with an error status, which is reported
                // as an out-of-date client rather than a general posting failure.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    SendMessage(Resources.StringResource.ErrorClientOutOfDate, MessageType.Error);
                }
                else
                {
                    SendMessage(
                        string.Format(
                            Resources.StringResource.MsgPostTradeFail),
                        MessageType.Error);
                    Util.LogError(ex);
                }
            }
            catch (Exception ex)
            {
                SendMessage(
                    String.Format(
                        Resources.StringResource.MsgPostTradeFail),
                    MessageType.Error);
                Util.LogError(ex);
            }
            
            // The watermark advances to the batch's newest discover time whether the post
            // succeeded or a caught error was reported; later passes skip entries at or before it,
            // and Math.Max keeps it from moving backwards.
            Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime = Math.Max(
                entryModels.Max(x => x.DiscoverUnixTime),
                Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime);

            UpdateStatus(Resources.StringResource.Ready);
        }

        /// <summary>
        /// Same flow as the trade post, applied to sale records and their own watermark.
        /// </summary>
        private async Task PostSaleEntryAsync(WELTERIXClient client, IEnumerable<JsonModels.ESOSaleEntry> entryModels)
        {
            if (entryModels.Count() == 0)
            {
                return;
            }
            UpdateStatus(Resources.StringResource.MsgPostingSaleHistory);
            try
            {
                await client.API.PostSaleEntryAsync(entryModels);
                foreach (var entry in entryModels)
                {
                    SendMessage(
                        String.Format(
                            Resources.StringResource.MsgPostSaleHistorySuccess,
                            entry.TradeAsset.Item.Name),
                        MessageType.Success);
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    SendMessage(Resources.StringResource.ErrorClientOutOfDate, MessageType.Error);
                }
                else
                {
                    SendMessage(
                        string.Format(
                            Resources.StringResource.MsgPostSaleHistoryFail),
                        MessageType.Error);
                    Util.LogError(ex);
                }
            }
            catch (Exception ex)
            {
                SendMessage(
                    String.Format(
                        Resources.StringResource.MsgPostSaleHistoryFail),
                    MessageType.Error);
                Util.LogError(ex);
            }

            // Advances the sale watermark to the newest sale time in the batch, even after a
            // caught failure; Settings.Save in ParseAndUploadAsync makes it persistent.
            Properties.Settings.Default.LatestSaleUnixTime = Math.Max(
                entryModels.Max(x => x.SaleUnixTime),
                Properties.Settings.Default.LatestSaleUnixTime);

            UpdateStatus(Resources.StringResource.Ready);
        }

        /// <summary>
        /// Sends the distinct item links of trade entries that had no item ID; failures are only
        /// logged and no message is shown to the user.
        /// </summary>
        private async Task UploadUnregisteredItemLinksAsync(WELTERIXClient client, IEnumerable<JsonModels.ESOTradeEntry> tradeEntries)
        {
            if (tradeEntries.Count() == 0)
            {
                return;
            }
            UpdateStatus(Resources.StringResource.MsgPostingTrade);

            try
            {
                // Distinct removes repeated links within the batch, so several listings of one
                // item send its link once.
                var itemLinks = tradeEntries.Select(x => x.TradeAsset.Item.ItemLink).Distinct();
                await client.API.RecordItemLinksAsync(itemLinks);
            }
            catch (Exception ex)
            {
                Util.LogError(ex);
            }

            UpdateStatus(Resources.StringResource.Ready);
        }

        /// <summary>
        /// Wraps the client's kiosk check with status text and user messages so a failure is
        /// reported instead of thrown.
        /// </summary>
        private async Task VerifyGuildKioskIDAsync(WELTERIXClient client)
        {
            UpdateStatus(Resources.StringResource.MsgUpdatingKioskLocation);
            try
            {
                await client.VerifyGuildKioskIDAsync();
                SendMessage(Resources.StringResource.MsgUpdateKioskLocationSuccessful, MessageType.Success);
            }
            catch (Exception ex)
            {
                SendMessage(Resources.StringResource.MsgUpdateKioskLocationFail, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateStatus(Resources.StringResource.Ready);
        }

        /// <summary>
        /// Main parsing function
        /// </summary>
        private async Task ParseAndUploadAsync(WELTERIXClient client)
        {
            // Returns before taking the lock when the file is absent, so that case never marks the
            // app busy.
            var savedVarFullPath = Path.Combine(Constants.SavedVariableDirectory, Constants.SavedVariableFileName);
            if (!File.Exists(savedVarFullPath))
            {
                return;
            }

            // Only one thread can call ParseAndUpload at a time
            await _updateTradeListLock.WaitAsync();
            // Any return or exception after this point passes through the finally block, which
            // releases the lock and clears busy; an early return also skips Settings.Save.
            UpdateIsBusy(true);
            
            try
            {
                var luaSerializer = new LuaSerializer();
                var savedVarFileContent = Util.ReadFile(savedVarFullPath);
                if (string.IsNullOrEmpty(savedVarFileContent) || savedVarFileContent.IndexOf("{") == -1)
                {
                    return;
                }
                // Everything before the first brace is cut so the deserializer receives only the
                // table literal, e.g. "Name =\n{ ... }" becomes "{ ... }".
                savedVarFileContent = savedVarFileContent.Substring(savedVarFileContent.IndexOf("{"));
                var savedVar = luaSerializer.Deserialize<LuaModels.SavedVarModel>(savedVarFileContent);
                var rawTradeEntries = new List<JsonModels.ESOTradeEntry>();
                var rawSaleEntries = new List<JsonModels.ESOSaleEntry>();

                // Reassigned for each account that has data for this region, so the client culture
                // of the last such account decides whether unregistered links are uploaded.
                var uploadUnregisteredLinks = true;
                foreach (var accountName in savedVar.Default.Keys)
                {
                    var accountWideLuaNode = savedVar.Default[accountName].AccountWide;
                    var settingsLuaModel = accountWideLuaNode.Settings;

                    // Accounts whose saved data is older than the minimum supported version are
                    // skipped entirely.
                    if (accountWideLuaNode.ActualVersion >= Constants.MinSupportedSavedVarVersion)
                    {
                        LuaModels.DataLuaModel dataNode;
                        switch (client.ServerRegion)
                        {
                            case ServerRegion.NA:
                                dataNode = accountWideLuaNode.NAData;
                                break;
                            
                            case ServerRegion.EU:
                                dataNode = accountWideLuaNode.EUData;
                                break;

                            default:
                                throw new Exception("Unknown Server Region");
                        }

                        if (dataNode == null)
                        {
                            // An account with no data for this region adds nothing; the accounts
                            // after it are still parsed.
                            continue;
                        }

                        uploadUnregisteredLinks = accountWideLuaNode.ClientCulture.ToLower() == "en";

                        if (settingsLuaModel.EnableAutoRecordStoreEntries && dataNode.AutoRecordEntries != null)
                        {
                            // AH guild entries
                            var guildLuaNode = dataNode.AutoRecordEntries.Guilds;
                            foreach (var guildName in guildLuaNode.Keys)
                            {
                                var autoGuildLuaNode = guildLuaNode[guildName];

                                // Check for server guildID
                                var guildID = await client.GetGuildIDAsync(guildName);

                                // The kiosk location and its update time are recorded for every
                                // guild, even when the location is null, before the entries are
                                // considered.
                                client.GuildInfoStore.RecordKioskLocationID(
                                    guildID,
                                    autoGuildLuaNode.KioskLocationID,
                                    autoGuildLuaNode.LastUpdate);

                                // Entries are taken only from guilds with a known kiosk location;
                                // the other guilds contribute only the kiosk record above.
                                if (autoGuildLuaNode.KioskLocationID.HasValue)
                                {
                                    var newEntries = JsonModels.ESOTradeEntry.ParseFromAutoLua(autoGuildLuaNode, guildID);
                                    rawTradeEntries.AddRange(newEntries);
                                }
                            }
                        }

                        // Unlike the auto-record branch, this one does not check dataNode.Guilds
                        // for null.
                        if (settingsLuaModel.EnableSelfEntriesUpload)
                        {
                            // Guild owner entries
                            foreach (var guildName in dataNode.Guilds.Keys)
                            {
                                var selfGuildLuaModel = dataNode.Guilds[guildName];

                                // Check for server guildID
                                var guildID = await client.GetGuildIDAsync(guildName);

                                if (selfGuildLuaModel.KioskLocationID.HasValue)
                                {
                                    var newEntries = JsonModels.ESOTradeEntry.ParseFromSelfLua(
                                        selfGuildLuaModel, accountName, guildID);
                                    rawTradeEntries.AddRange(newEntries);
                                }
                            }
                        }

                        // Sale History
                        if (dataNode.SaleHistoryEntries != null)
                        {
                            var guildLuaNode = dataNode.SaleHistoryEntries.Guilds;
                            if (guildLuaNode != null)
                            {
                                foreach (var guildName in guildLuaNode.Keys)
                                {
                                    var saleGuildLuaNode = guildLuaNode[guildName];

                                    // Check for server guildID
                                    var guildID = await client.GetGuildIDAsync(guildName);

                                    if (saleGuildLuaNode.KioskLocationID.HasValue)
                                    {
                                        var newEntries = JsonModels.ESOSaleEntry.ParseFromLua(saleGuildLuaNode, guildID);
                                        rawSaleEntries.AddRange(newEntries);
                                    }
                                }
                            }
                        }
                    }
                }

                // One "now" is shared by all filters below so that every entry in a pass is judged
                // against the same instant.
                var timeStampNow = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);

                // Parse Trade Entries
                var filteredTradeEntries = new List<JsonModels.ESOTradeEntry>();
                var entriesWithoutItemID = new HashSet<JsonModels.ESOTradeEntry>();

                //filter out duplicates by selecting the one with the latest DiscoverTime
                //duplicates can occur when Uploader uses a /reloadui twice before its saved to SavedVariables
                var tradeEntriesSeenSoFar = new Dictionary<long, JsonModels.ESOTradeEntry>();
                foreach (var entry in rawTradeEntries)
                {
                    // Filter expired, undiscovered, and too old entries
                    if (entry.DiscoverUnixTime <= Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime ||
                        timeStampNow > entry.ExpireUnixTime ||
                        entry.DiscoverUnixTime > timeStampNow ||
                        timeStampNow - entry.DiscoverUnixTime > 21600 ||
                        entry.TradeAsset.Item.UID == 0)
                    {
                        continue;
                    }

                    // Entries without an item ID are set aside for the link upload and never
                    // posted as trades or counted for deduplication.
                    if (entry.TradeAsset.Item.ID == null)
                    {
                        entriesWithoutItemID.Add(entry);
                        continue;
                    }

                    // Entries with the same UID are collapsed to the one with the latest discover
                    // time. For example, UID 7 found at 500 and then at 620 leaves only the 620
                    // entry in the list; a tie keeps the first.
                    var key = entry.TradeAsset.Item.UID;
                    if (tradeEntriesSeenSoFar.ContainsKey(key))
                    {
                        var oldEntry = tradeEntriesSeenSoFar[key];
                        if (entry.DiscoverUnixTime > oldEntry.DiscoverUnixTime)
                        {
                            tradeEntriesSeenSoFar[key] = entry;
                            filteredTradeEntries.Remove(oldEntry);
                            filteredTradeEntries.Add(entry);
                        }
                    }
                    else
                    {
                        tradeEntriesSeenSoFar[key] = entry;
                        filteredTradeEntries.Add(entry);
                    }
                }

                // The float cast avoids integer division before rounding up. For example, if the
                // batch size were 100, 250 entries would give ceiling(2.5) = 3 batches of 100, 100
                // and 50.
                var numBatches = (int)Math.Ceiling((float)filteredTradeEntries.Count / Constants.PostBatchSize);
                if (numBatches > 0)
                {
                    for (int i = 0; i < numBatches; i++)
                    {
                        // Stopping is checked before each batch, so batches already posted stay
                        // posted and the rest of this pass is skipped.
                        if (_isStopping)
                        {
                            break;
                        }

                        await this.PostAutoRecordedEntryAsync(
                            client,
                            filteredTradeEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                    }

                    // 7.10 has increased scan by X5, so we don't expect this to happen frequently
                    if (entriesWithoutItemID.Count < (filteredTradeEntries.Count / 5) && uploadUnregisteredLinks)
                    {
                        // Upload ItemLinks not found in client languages
                        numBatches = (int)Math.Ceiling((float)entriesWithoutItemID.Count / Constants.PostBatchSize);
                        for (int i = 0; i < numBatches; i++)
                        {
                            if (_isStopping)
                            {
                                break;
                            }

                            await this.UploadUnregisteredItemLinksAsync(
                                client,
                                entriesWithoutItemID.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                        }
                    }

                    // Verify kioskID after we send new trades
                    await client.VerifyGuildKioskIDAsync();
                }

                // Parse Sale Entries
                var filteredSaleEntries = new List<JsonModels.ESOSaleEntry>();
                var saleEntriesSeenSoFar = new HashSet<long>();
                foreach (var entry in rawSaleEntries)
                {
                    // Filter existing entries
                    if (entry.SaleUnixTime <= Properties.Settings.Default.LatestSaleUnixTime ||
                        entry.SaleUnixTime > timeStampNow ||
                        timeStampNow - entry.SaleUnixTime > 86400 ||
                        entry.TradeAsset.Item.UID == 0)
                    {
                        continue;
                    }

                    // Filter items already discovered
                    if (entry.TradeAsset.Item.ID != null)
                    {
                        var key = entry.TradeAsset.Item.UID;
                        if (!saleEntriesSeenSoFar.Contains(key))
                        {
                            saleEntriesSeenSoFar.Add(key);
                            filteredSaleEntries.Add(entry);
                        }
                    }
                }

                numBatches = (int)Math.Ceiling((float)filteredSaleEntries.Count / Constants.PostBatchSize);
                if (numBatches > 0)
                {
                    for (int i = 0; i < numBatches; i++)
                    {
                        if (_isStopping)
                        {
                            break;
                        }

                        await this.PostSaleEntryAsync(
                            client,
                            filteredSaleEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                    }
                }

                // Raised only when the whole pass finishes without an exception, carrying local
                // rather than UTC time.
                DataSynced?.Invoke(this, DateTime.Now);
            }
            catch (Exception ex)
            {
                Util.LogError(ex);
                SendMessage(Resources.StringResource.MsgUnknownError, MessageType.Error);
                // The full exception text is shown as well, so the user sees the same details that
                // were logged.
                SendMessage(ex.ToString(), MessageType.Error);
            }
            finally
            {
                // The lock is released before busy is cleared, so another waiting pass may already
                // be running when IsBusyChanged reports false.
                _updateTradeListLock.Release();
                UpdateIsBusy(false);
            }

            // Persists both watermarks advanced by the post methods; it runs after caught failures
            // too but not after an early return inside the try.
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Private Methods (Events)

        /// <summary>
        /// FileSystemWatcher can raise Changed more than once for one save; each call waits on the
        /// semaphore in ParseAndUploadAsync, so the passes run one after another and the watermarks
        /// filter entries already posted.
        /// </summary>
        private async void SavedVarFile_Changed(object sender, FileSystemEventArgs e)
        {
            // HTTP Post may fail when attempting to post while the file is being written
            // Using a 5000ms delay to avoid this issue
            // Also NA and EU server region may have data written at the same time if user logs in to both servers
            System.Threading.Thread.Sleep(5000);

            var serverRegion = Util.GetServerRegion();
            if (serverRegion == ServerRegion.Unknown)
            {
                SendMessage(Resources.StringResource.ErrorUnableToDetectServerRegion, MessageType.Error);
                return;
            }

            var client = _regionClientDict[serverRegion];

            // The price table is refreshed here only when the region differs from the last
            // refreshed one, such as after switching from NA to EU; otherwise the timer keeps it
            // current.
            if (priceTableRegion != serverRegion)
            {
                priceTableRegion = serverRegion;
                await this.UpdatePriceTableAsync(client);
            }

            await ParseAndUploadAsync(client);
        }

        /// <summary>
        /// Refreshes the current region's table on each two-hour tick without parsing the saved
        /// file.
        /// </summary>
        private async void PriceTableTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var serverRegion = Util.GetServerRegion();
            if (serverRegion == ServerRegion.Unknown)
            {
                SendMessage(Resources.StringResource.ErrorUnableToDetectServerRegion, MessageType.Error);
                return;
            }

            var client = _regionClientDict[serverRegion];
            await this.UpdatePriceTableAsync(client);
        }

        #endregion

        #region Event Invokers

        /// <summary>
        /// Stores the value before raising the event, so handlers that read IsBusy see the new
        /// value.
        /// </summary>
        private void UpdateIsBusy(bool isBusy)
        {
            this.IsBusy = isBusy;
            IsBusyChanged?.Invoke(this, isBusy);
        }

        /// <summary>
        /// Stores the value before raising the event, so handlers that read Status see the new
        /// value.
        /// </summary>
        private void UpdateStatus(string status)
        {
            this.Status = status;
            StatusChanged?.Invoke(this, status);
        }

        #endregion
    }
}
