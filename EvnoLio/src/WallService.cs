/*
 * Downloads default wall widths listed in a variant manifest, and uploads wall guide segments as
 * an "addStoryWalls" action. DownloadDefaultWallWidths keeps the manifest entries whose path is in
 * a fixed list, fetching the manifest first when the caller passes none. It downloads those
 * entries concurrently through FetchWallDefaultWidthFromUrl, which returns null rather than
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace EvnoLio
{
    public class WallService : BaseZensavoService
    {
        public WallService() : base()
        {
        }

        public WallService(HttpClient httpClient) : base(httpClient)
        {
        }

        /// <summary>
        /// The only manifest path that DownloadDefaultWallWidths downloads.
        /// </summary>
        private readonly static string[] VARIANT_DATA_DEFAULT_WALL_WIDTHS = {
            "inputs/outer_wall_width",
        };

        /// <summary>
        /// The result is keyed by path. A download that failed is stored as a null value rather
        /// than being left out.
        /// </summary>
        public async Task<Dictionary<string, WallDefaultWidth>> DownloadDefaultWallWidths(
            Variant variant,
            List<VariantDataInfo> variantDataInfos, IPluginConfiguration plugin)
        {
            // A ConcurrentDictionary is used because the download lambdas write to it
            // concurrently.
            ConcurrentDictionary<string, WallDefaultWidth> remoteWallDefaultWidths = new ConcurrentDictionary<string, WallDefaultWidth>();

            // Only a null list triggers the manifest fetch. An empty list simply yields an empty
            // result.
            if (variantDataInfos == null)
                variantDataInfos = await SyncHelper.FetchManifestData(variant.Id, plugin);

            List<VariantDataInfo> inputVariantDataInfos = variantDataInfos.Where(
                variantDataInfo => VARIANT_DATA_DEFAULT_WALL_WIDTHS.Contains(variantDataInfo.Path)).ToList();

            await Task.WhenAll(inputVariantDataInfos.Select(
                async variantDataInfo =>
                {
                    WallDefaultWidth wallDefaultWidth = await this.FetchWallDefaultWidthFromUrl(variantDataInfo.Url, plugin);
                    remoteWallDefaultWidths[variantDataInfo.Path] = wallDefaultWidth;
                }));

            return new Dictionary<string, WallDefaultWidth>(remoteWallDefaultWidths);
        }

        /// <summary>
        /// Returns null without a request when URL validation fails. Download and parse errors go
        /// only to the debug output, not to Logging.CaptureException, and also give null.
        /// </summary>
        public async Task<WallDefaultWidth> FetchWallDefaultWidthFromUrl(
            string url, IPluginConfiguration plugin)
        {
            WallDefaultWidth wallDefaultWidths = null;

            if (!UrlSecurity.TryValidateOptionalZensavoUrl(url, "wall-default-width", out _))
            {
                return null;
            }

            try
            {
                var body = await this.FetchZensavoUrlBodyAsync(url, plugin, null);
                if (body != null)
                {
                    wallDefaultWidths = JsonConvert.DeserializeObject<WallDefaultWidth>(body);
                }

            }
            catch (Exception e)
            {
                plugin.Debug($"[Zensavo] failed fetching variant data from url {url} " + e.Message);
            }

            return wallDefaultWidths;
        }

        /// <summary>
        /// Same PUT flow as the variant uploads, without the client instance header. A failing
        /// status is only reported and the id is still read, and any exception gives null.
        /// </summary>
        public async Task<string> UploadWallGuideSegments(
            string variantId, WallGuideSegmentPayload wallGuideSegments, IPluginConfiguration plugin)
        {
            string actionId = null;

           
            try
            {
                ZensavoAction zensavoAction = new ZensavoAction() { Type = "addStoryWalls", Payload = wallGuideSegments };

                var actionJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    zensavoAction, Newtonsoft.Json.Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var actionUrl = await HttpRequestHelper.GetActionUrl(user, variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Put, actionUrl, user.AccessToken, plugin);

                requestMessage.Content = new StringContent(
                    actionJson, Encoding.UTF8, "application/json");

                var response = await this.httpClient.SendAsync(requestMessage);

                plugin.Debug("Finished uploading WallGuideSegments");

                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    plugin.WriteError("Error Receive" + response?.ToString());
                }
                actionId = HttpRequestHelper.GetActionId(response);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("Upload WallGuideSegments failed " + ex.Message);
            }

            return actionId;
        }
    }
}
