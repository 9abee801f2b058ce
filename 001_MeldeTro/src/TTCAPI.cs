/*
 * Wraps the trade site's HTTP endpoints on one HTTPService bound to a single base address. It
 * downloads a price table to disk, reads the client version and guild IDs, and posts trade, sale,
 * item-link and kiosk data.
 */
using MeldeTro.JsonModels;
using MeldeTro.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace MeldeTro
{
    public class TTCAPI
    {
        private HTTPService _httpService;

        public TTCAPI(Uri baseAddress)
        {
            _httpService = new HTTPService(baseAddress);
        }

        public async Task DownloadPriceTableAsync(string downloadToPath, bool isFullPackage)
        {
            // The full package and the price-table-only download come from different relative
            // URIs, but both are written to the same target path.
            string relativeUri = isFullPackage ?
                "/Download/PriceTable" : "/Download/PriceTableOnly";
            // The whole response body is read into memory, then File.WriteAllBytes creates or
            // overwrites the target file.
            var fileBytes = await (await _httpService.GetAsync(relativeUri)).Content.ReadAsByteArrayAsync();
            File.WriteAllBytes(downloadToPath, fileBytes);
        }

        public async Task<GetClientVersionResult> GetTradeClientVersionAsync()
        {
            return await _httpService.GetAsync<GetClientVersionResult>("/api/GetTradeClientVersion");
        }

        public Task PostAutoRecordedEntryAsync(IEnumerable<ESOTradeEntry> entryModels)
        {
            // An empty batch returns a completed task without sending a request. Count() may
            // enumerate the sequence, so a deferred query is evaluated again when it is sorted and
            // listed below.
            if (entryModels.Count() == 0)
            {
                return Task.CompletedTask;
            }

            // Entries are sent sorted by item UID, and ToList materializes the sorted sequence
            // before posting.
            entryModels = entryModels.OrderBy(x => x.TradeAsset.Item.UID);

            return _httpService.PostAsync("/api/PC/Trade/PostAutoRecordedEntry", entryModels.ToList());
        }

        public Task PostSaleEntryAsync(IEnumerable<ESOSaleEntry> entryModels)
        {
            if (entryModels.Count() == 0)
            {
                return Task.CompletedTask;
            }
            entryModels = entryModels.OrderBy(x => x.TradeAsset.Item.UID);

            return _httpService.PostAsync("/api/PC/Trade/PostSaleEntry", entryModels.ToList());
        }

        public Task RecordItemLinksAsync(IEnumerable<string> itemLinks)
        {
            if (itemLinks.Count() == 0)
            {
                return Task.CompletedTask;
            }

            return _httpService.PostAsync("/api/PC/Trade/RecordItemLinks", itemLinks.ToList());
        }

        public Task<GetGuildIDResult> GetGuildIDAsync(string guildName)
        {
            var queryParams = new System.Collections.Specialized.NameValueCollection();
            queryParams["guildName"] = guildName;
            return _httpService.GetAsync<GetGuildIDResult>("/api/PC/Trade/GetGuildID", queryParams);
        }

        public Task VerifyKioskLocationAsync(VerifyKioskLocationModel model)
        {
            return _httpService.PostAsync("/api/PC/Trade/VerifyKioskLocation", model);
        }
    }
}
