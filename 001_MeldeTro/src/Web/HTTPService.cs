/*
 * A thin JSON client around one HttpClient with a fixed base address. Relative paths resolve
 * against that address, query pairs are escaped onto the path, and every reply passes through
 * EnsureSuccess. Bodies are read and written with DataContractJsonSerializer.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace MeldeTro.Web
{
    /// <summary>
    /// JSON over HTTP on one base address. A reply that is not a success throws a WebException
    /// with the ProtocolError status.
    /// </summary>
    public class HTTPService
    {
        private readonly HttpClient _httpClient;

        public HTTPService(Uri baseAddress)
        {
            _httpClient = new HttpClient { BaseAddress = baseAddress };
        }

        public async Task<HttpResponseMessage> GetAsync(string relativeUri)
        {
            return EnsureSuccess(await _httpClient.GetAsync(relativeUri));
        }

        public Task<T> GetAsync<T>(string relativeUri)
        {
            return GetAsync<T>(relativeUri, new NameValueCollection());
        }

        public async Task<T> GetAsync<T>(string relativeUri, NameValueCollection query)
        {
            if (query.Count > 0)
            {
                // Keys and values are percent-escaped, so name="a b" adds "?name=a%20b". A key
                // with several values is comma-joined by the indexer before escaping. The path
                // must not already carry a query, because "?" is always appended.
                relativeUri += "?" + String.Join("&", query.AllKeys.Select(
                    key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(query[key])));
            }
            var response = await GetAsync(relativeUri);
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public async Task PostAsync<T>(string relativeUri, T body)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, body);
                // The serializer writes UTF-8 bytes, which are decoded back to a string so that
                // StringContent can re-encode them under an application/json; charset=utf-8
                // header.
                var content = new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, "application/json");
                EnsureSuccess(await _httpClient.PostAsync(relativeUri, content));
            }
        }

        private static HttpResponseMessage EnsureSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The message is the numeric status and reason, such as "404 Not Found". The
                // exception carries no Response object.
                throw new WebException(
                    String.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase),
                    WebExceptionStatus.ProtocolError);
            }
            return response;
        }
    }
}
