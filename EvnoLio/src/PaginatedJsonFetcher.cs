/*
 * Collects every page of a limit/offset JSON list endpoint into one list. FetchAllJsonAsync asks
 * for pages of limit items from offset 0 and advances by limit until a page comes back empty or
 * shorter than limit. FetchJsonAsync builds each request through
 * HttpRequestHelper.CreateRequestMessage and wraps any failure with the page's URL.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvnoLio
{
    public class PaginatedJsonFetcher
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        /// <summary>
        /// baseUrl must carry no query string of its own, since "?limit=...&amp;offset=..." is
        /// appended to it.
        /// </summary>
        public PaginatedJsonFetcher(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
        }

        public async Task<List<T>> FetchAllJsonAsync<T>(string accessToken, IPluginConfiguration plugin,
            int limit = 100)
        {
            List<T> allData = new List<T>();
            int offset = 0;
            bool hasMore = true;

            while (hasMore)
            {
                List<T> data = await FetchJsonAsync<T>(accessToken, limit, offset, plugin);

                if (data.Any())
                {
                    allData.AddRange(data);
                    offset += limit;
                    // With limit 100 and 237 records, pages of 100, 100 and 37 arrive and the
                    // third ends the loop. With exactly 200 records, a third request returns an
                    // empty page.
                    hasMore = data.Count == limit; // Dynamically continue if more data
                }
                else
                {
                    hasMore = false; // Stop if no records are returned
                }
            }

            return allData;
        }

        private async Task<List<T>> FetchJsonAsync<T>(string accessToken, int limit, int offset, IPluginConfiguration plugin)
        {
            try
            {
                string url = $"{_baseUrl}?limit={limit}&offset={offset}";

                HttpRequestMessage request = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, accessToken, plugin);
                HttpResponseMessage response = await _httpClient.SendAsync(request);
                // A non-success status throws here and is wrapped below. FetchAllJsonAsync does
                // not catch it, so pages already collected are lost.
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<T>>(json, new GeometryBaseConverter());
            }
            catch (Exception ex)
            {
                throw new Exception($"Error fetching paginated data from URL '{_baseUrl}?limit={limit}&offset={offset}' (offset={offset}, limit={limit}): {ex.Message}", ex);
            }
        }
    }
}
