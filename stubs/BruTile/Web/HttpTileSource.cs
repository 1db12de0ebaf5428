// Stand-in for BruTile.Web.HttpTileSource (BruTile package): fetches tiles of a tile schema over
// HTTP from a URL template with {z}, {x}, {y}, {s} (server) and {k} (API key) placeholders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BruTile.Cache;

namespace BruTile.Web
{
    public class HttpTileSource
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _urlFormatter;
        private readonly string[] _serverNodes;
        private readonly string _apiKey;
        private readonly IPersistentCache<byte[]> _persistentCache;
        private readonly Func<Uri, Task<byte[]>> _tileFetcher;
        private readonly string _userAgent;

        /// <summary>
        /// <paramref name="name"/> and <paramref name="attribution"/> only describe the source.
        /// Without <paramref name="tileFetcher"/> tiles are downloaded with an HTTP GET; with a
        /// <paramref name="persistentCache"/> a stored tile is returned without a download.
        /// </summary>
        public HttpTileSource(ITileSchema tileSchema, string urlFormatter, IEnumerable<string> serverNodes,
            string apiKey, string name, IPersistentCache<byte[]> persistentCache,
            Func<Uri, Task<byte[]>> tileFetcher, string attribution, string userAgent)
        {
            Schema = tileSchema;
            _urlFormatter = urlFormatter;
            _serverNodes = serverNodes?.ToArray() ?? new string[0];
            _apiKey = apiKey;
            _persistentCache = persistentCache;
            _tileFetcher = tileFetcher;
            _userAgent = userAgent;
        }

        public ITileSchema Schema { get; }

        /// <summary>The tile's image bytes. A failed download (including an HTTP error status) throws.</summary>
        public async Task<byte[]> GetTileAsync(TileInfo tileInfo)
        {
            var cached = _persistentCache?.Find(tileInfo.Index);
            if (cached != null)
                return cached;

            var uri = GetUri(tileInfo.Index);
            var data = _tileFetcher != null ? await _tileFetcher(uri).ConfigureAwait(false) : await FetchAsync(uri).ConfigureAwait(false);
            _persistentCache?.Add(tileInfo.Index, data);
            return data;
        }

        private Uri GetUri(TileIndex index)
        {
            var url = _urlFormatter
                .Replace("{z}", index.Level.ToString(CultureInfo.InvariantCulture))
                .Replace("{x}", index.Col.ToString(CultureInfo.InvariantCulture))
                .Replace("{y}", index.Row.ToString(CultureInfo.InvariantCulture));
            if (_serverNodes.Length > 0)
                // Neighbouring tiles go to different servers, and a tile always to the same one.
                url = url.Replace("{s}", _serverNodes[(index.Col + index.Row) % _serverNodes.Length]);
            if (_apiKey != null)
                url = url.Replace("{k}", _apiKey);
            return new Uri(url);
        }

        private async Task<byte[]> FetchAsync(Uri uri)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                if (!string.IsNullOrEmpty(_userAgent))
                    request.Headers.UserAgent.ParseAdd(_userAgent);
                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
