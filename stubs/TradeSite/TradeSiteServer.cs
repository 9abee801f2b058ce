// Stand-in for the trading site's web API (one region), on HttpListener: versions, price-table zips
// made from a data folder, guild IDs given per name, and the upload posts kept and printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TradeSite
{
    public class TradeSiteServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFolder;
        private readonly string _clientVersion;
        private readonly Dictionary<string, int> _guildIDs = new Dictionary<string, int>();

        public TradeSiteServer(string prefix, string dataFolder, string clientVersion = "1.0.0.0")
        {
            _listener.Prefixes.Add(prefix);
            _dataFolder = dataFolder;
            _clientVersion = clientVersion;
        }

        /// <summary>
        /// Each post's path and JSON body, in the order they came.
        /// </summary>
        public List<KeyValuePair<string, string>> Posts { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// When set, every post is refused with 403, as the site does for an out-of-date client.
        /// </summary>
        public bool RefusePosts { get; set; }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            try
            {
                if (request.HttpMethod == "POST" && (path == "/api/PC/Trade/PostAutoRecordedEntry" || path == "/api/PC/Trade/PostSaleEntry"
                    || path == "/api/PC/Trade/RecordItemLinks" || path == "/api/PC/Trade/VerifyKioskLocation"))
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    Console.WriteLine("{0} {1} ({2} bytes){3}", path, RefusePosts ? "refused" : "kept", body.Length, Environment.NewLine + body);
                    if (RefusePosts)
                    {
                        Answer(context, 403, "text/plain", Encoding.UTF8.GetBytes("Client out of date"));
                        return;
                    }
                    lock (Posts)
                    {
                        Posts.Add(new KeyValuePair<string, string>(path, body));
                    }
                    Answer(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"IsSuccess\":true}"));
                }
                else if (path == "/api/GetTradeClientVersion")
                {
                    AnswerJson(context, String.Format(
                        "{{\"IsSuccess\":true,\"ClientVersion\":\"{0}\",\"PriceTableVersion\":{1},\"ItemLookupTableVersion\":{2}}}",
                        _clientVersion, ReadVersion("PriceTable*.lua"), ReadVersion("ItemLookUpTable_*.lua")));
                }
                else if (path == "/api/PC/Trade/GetGuildID")
                {
                    var guildName = request.QueryString["guildName"] ?? String.Empty;
                    int guildID;
                    lock (_guildIDs)
                    {
                        if (!_guildIDs.TryGetValue(guildName, out guildID))
                        {
                            guildID = _guildIDs.Count + 1;
                            _guildIDs[guildName] = guildID;
                        }
                    }
                    AnswerJson(context, String.Format("{{\"IsSuccess\":true,\"GuildID\":{0}}}", guildID));
                }
                else if (path == "/Download/PriceTable" || path == "/Download/PriceTableOnly")
                {
                    var pattern = path == "/Download/PriceTable" ? "*.lua" : "PriceTable*.lua";
                    Answer(context, 200, "application/zip", Zip(Directory.GetFiles(_dataFolder, pattern)));
                }
                else
                {
                    Answer(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: {1}", path, ex);
                Answer(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
        }

        /// <summary>
        /// The N of a "--Version = N" first line in the first data file that fits the pattern, else 0.
        /// </summary>
        private int ReadVersion(string pattern)
        {
            var file = Directory.GetFiles(_dataFolder, pattern).OrderBy(f => f).FirstOrDefault();
            var line = file == null ? null : File.ReadLines(file).FirstOrDefault();
            int version;
            return line != null && line.StartsWith("--Version = ") && int.TryParse(line.Substring(12), out version) ? version : 0;
        }

        private static byte[] Zip(IEnumerable<string> files)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                    {
                        using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                        using (var source = File.OpenRead(file))
                        {
                            source.CopyTo(entry);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        private static void AnswerJson(HttpListenerContext context, string json)
        {
            Answer(context, 200, "application/json", Encoding.UTF8.GetBytes(json));
        }

        private static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
