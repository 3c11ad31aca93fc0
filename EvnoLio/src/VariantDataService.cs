/*
 * Downloads variant data and story heights from URLs, and uploads edits as typed actions sent with
 * PUT to an action URL. Variant data is cached by URL. FetchInputVariantData runs its downloads
 * concurrently through FetchVariantDataFromUrl. The list overload of UploadVariantData first sends
 * groups and building mass as one combined action, then sends each remaining path one at a time
 * through the single-path overload, reporting progress as it goes. The upload methods that build
 * their own request catch failures, log them and return null or nothing, while variant data
 * downloads rethrow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EvnoLio
{
    using Newtonsoft.Json;

    public class VariantDataService : BaseZensavoService
    {
        /// <summary>
        /// Used only by AssignSpaceType and RemoveStoryPlans, which hand their action to it instead
        /// of building the request here.
        /// </summary>
        private readonly ActionService actionService;

        /// <summary>
        /// Creates its own ActionService, so both services work independently of any
        /// caller-supplied client.
        /// </summary>
        public VariantDataService() : base()
        {
            this.actionService = new ActionService();
        }

        /// <summary>
        /// Takes the HttpClient and ActionService from the caller, so both can be shared or
        /// replaced.
        /// </summary>
        public VariantDataService(HttpClient httpClient, ActionService actionService) : base(httpClient)
        {
            this.actionService = actionService;
        }

        /// <summary>
        /// A cache hit returns at once, with no request and no timeout. On a miss the body is
        /// downloaded with a five-minute limit and deserialized with the variant-data and geometry
        /// converters. If the body is null, null is passed to the cache and returned.
        /// </summary>
        public async Task<VariantData> FetchVariantDataFromUrl(string url, IPluginConfiguration plugin)
        {
            var cachedVariantData = VariantDataCache.GetData(url);
            if (cachedVariantData != null)
            {
                return cachedVariantData;
            }

            try
            {
                // This five-minute value must stay in step with the duration written in the
                // timeout message below.
                var data = await this.FetchZensavoUrlBodyAsync(url, plugin, TimeSpan.FromMinutes(5));

                if (data != null)
                {
                    cachedVariantData = JsonConvert.DeserializeObject<VariantData>(data, new VariantDataConverter(), new GeometryBaseConverter());
                }
            }
            catch (TaskCanceledException e)
            {
                plugin.Debug($"Timeout downloading variant data from {url} after 5 minutes: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                // Other failures are logged and rethrown, so a caller such as
                // FetchInputVariantData sees its Task.WhenAll fault.
                Logging.CaptureException(e);
                plugin.Debug($"Failed fetching variant data from url {url} {e.Message}");
                throw;
            }

            // Only reached when nothing was thrown, so failed downloads are never cached.
            VariantDataCache.AddData(url, cachedVariantData, plugin);

            return cachedVariantData;
        }

        /// <summary>
        /// Keeps the entries whose path is in Pipeline.VARIANT_DATA_INPUT_PATHS and, when dataPaths
        /// is not null, also in dataPaths; a null dataPaths means every input path. Downloads run
        /// concurrently and the result is keyed by path. If any download throws, Task.WhenAll
        /// rethrows and no dictionary is returned. If two entries share a path, the one that
        /// finishes last wins.
        /// </summary>
        public async Task<Dictionary<string, VariantData>> FetchInputVariantData(List<VariantDataInfo> variantDataInfos, string[] dataPaths, IPluginConfiguration plugin)
        {
            // A ConcurrentDictionary is used because the lambdas write to it from concurrent
            // continuations after each await.
            ConcurrentDictionary<string, VariantData> remoteVariantData = new ConcurrentDictionary<string, VariantData>();
            List<VariantDataInfo> inputVariantDataInfos = variantDataInfos.Where(
                variantDataInfo => Pipeline.VARIANT_DATA_INPUT_PATHS.Contains(variantDataInfo.Path)).Where(
                    variantDataInfo => dataPaths == null || dataPaths.Contains(variantDataInfo.Path)).ToList();
            
            await Task.WhenAll(inputVariantDataInfos.Select(
                async variantDataInfo =>
                {
                    VariantData variantData = await this.FetchVariantDataFromUrl(variantDataInfo.Url, plugin);
                    remoteVariantData[variantDataInfo.Path] = variantData;
                }));

            // The results are copied into a plain Dictionary for the caller.
            return new Dictionary<string, VariantData>(remoteVariantData);
        }

        /// <summary>
        /// Returns null without any request when URL validation fails. Download or parse errors are
        /// logged and also give null, so callers must handle a null result.
        /// </summary>
        public async Task<StoryHeight> FetchStoryHeights(string storyHeightUrl, IPluginConfiguration plugin)
        {
            StoryHeight storyHeights = null;

            if (!UrlSecurity.TryValidateOptionalZensavoUrl(storyHeightUrl, "story-heights", out _))
            {
                return null;
            }

            try
            {
                var body = await this.FetchZensavoUrlBodyAsync(storyHeightUrl, plugin, null);
                if (body != null)
                {
                    storyHeights = JsonConvert.DeserializeObject<StoryHeight>(body);
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("Failed fetching stories from " + storyHeightUrl);
            }

            return storyHeights;
        }

        /// <summary>
        /// Sends the combined groups and building mass action only when both paths are present. It
        /// returns null if either path is missing or if the upload fails.
        /// </summary>
        public async Task<string> UploadBuildingMassAndGroup(
                    string variantId, Dictionary<string, VariantData> variantDatas, IPluginConfiguration plugin)
        {
            string actionId = null;
            var dpGroup = "inputs/groups";
            var dpBuildingMass = "inputs/building_mass";
            if (variantDatas.ContainsKey(dpGroup) && variantDatas.ContainsKey(dpBuildingMass))
            {
                var payload = new Dictionary<string, object>()
                    {
                        { "groups", variantDatas[dpGroup].Value },
                        { "buildingMass", variantDatas[dpBuildingMass].Value },
                    };
                var groupsAndBuildingMassAction = new ZensavoAction()
                {
                    Payload = payload,
                    Type = "updateBuildingMassAndGroups"
                };
                // The groups path is passed only for the debug message, because a supplied action
                // skips the data path mapping lookup.
                actionId = await UploadVariantData(variantId, dpGroup, variantDatas[dpGroup], plugin, groupsAndBuildingMassAction);
            }
            return actionId;
        }

        /// <summary>
        /// dataPaths holds the filtered form of each key, as the names "groups" and "building_mass"
        /// show, and null means upload everything. The returned list holds only non-null action
        /// ids.
        /// </summary>
        public async Task<List<string>> UploadVariantData(
            string variantId, List<string> dataPaths, Dictionary<string, VariantData> variantDatas, Action<bool, int, string> setProgress, IPluginConfiguration plugin)
        {
            // This is the caller's dictionary itself, not a copy.
            var variantDataToUpload = variantDatas;
            var actionIds = new List<string>();

            var dpGroup = "inputs/groups";
            var dpBuildingMass = "inputs/building_mass";
            bool ignoreGroupsAndBuildingMass = false;
            // The combined action is sent only when both entries exist and dataPaths is null or
            // names both short forms. If dataPaths names just one of them, that one is sent alone
            // in the loop.
            if (variantDataToUpload.ContainsKey(dpGroup) && variantDataToUpload.ContainsKey(dpBuildingMass) && (dataPaths == null || (dataPaths.Contains("groups") && dataPaths.Contains("building_mass"))))
            {
                var payload = new Dictionary<string, object>()
                    {
                        { "groups", variantDataToUpload[dpGroup].Value },
                        { "buildingMass", variantDataToUpload[dpBuildingMass].Value },
                    };
                var groupsAndBuildingMassAction = new ZensavoAction()
                {
                    Payload = payload,
                    Type = "updateBuildingMassAndGroups"
                };
                actionIds.Add(await UploadVariantData(variantId, dpGroup, variantDatas[dpGroup], plugin, groupsAndBuildingMassAction));

                // Makes the loop skip the two paths already covered by the combined action.
                ignoreGroupsAndBuildingMass = true;
            }

            // totalCount includes entries that are skipped, so progress reaches 100 after the last
            // entry whatever the filter. With four entries, the third call gives 3 * 1.0 / 4 * 100
            // = 75. An empty dictionary never enters the loop, so there is no division by zero.
            var totalCount = variantDataToUpload.Count;
            var sentCount = 0;

            foreach (var keyValue in variantDataToUpload)
            {
                // The same filtered path is used for matching against dataPaths and for the debug
                // message.
                var filteredPath = Pipeline.FilterInputOutputPath(keyValue.Key);
                if (dataPaths == null || dataPaths.Contains(filteredPath))
                {
                    if (!(ignoreGroupsAndBuildingMass && (keyValue.Key == dpGroup || keyValue.Key == dpBuildingMass)))
                    {
                        plugin.Debug($"Uploading {filteredPath}");
                        // Uploads are awaited one after another, not concurrently.
                        actionIds.Add(await UploadVariantData(variantId, keyValue.Key, keyValue.Value, plugin));
                    }
                }
                sentCount += 1;
                // Progress is reported for every entry, including those filtered out or already
                // sent in the combined action.
                setProgress(true, Convert.ToInt32((sentCount * 1.0 / totalCount) * 100.0),
                                "Sending geometry");
            }

            // Failed uploads return null and are dropped here, so the caller cannot tell which
            // paths failed.
            return actionIds.Where((id) => id != null).ToList();
        }

        /// <summary>
        /// Uses zensavoAction when one is given. Otherwise it builds the action from dataPath, but
        /// only if Pipeline.DATA_PATH_TO_ACTION_MAPPING knows that path. Every error, including an
        /// unknown path, is caught and logged, and null is returned.
        /// </summary>
        public async Task<string> UploadVariantData(
            string variantId, string dataPath, VariantData variantData, IPluginConfiguration plugin, ZensavoAction zensavoAction = null)
        {
            string actionId = null;

            try
            {
                ZensavoAction action = null;
                if (zensavoAction != null)
                {
                    action = zensavoAction;
                }
                else if (Pipeline.DATA_PATH_TO_ACTION_MAPPING.ContainsKey(dataPath))
                {
                    action = new ZensavoAction(dataPath, variantData);
                }
                else
                {
                    // Thrown inside the try, so it reaches the caller only as a logged error and a
                    // null return value.
                    throw new Exception($"No action type found for data path {dataPath}");
                }

                var actionJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    action, Newtonsoft.Json.Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                // The access token from this user authorizes both the action URL lookup and the
                // PUT request.
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var actionUrl = await HttpRequestHelper.GetActionUrl(user, variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Put, actionUrl, user.AccessToken, plugin);
             
                // Adds the client instance id header, which UploadStoryHeight and AssignProgram do
                // not send.
                requestMessage.Headers.Add("x-amz-meta-client-instance-id", WebSocketHelper.ClientInstanceId);

                requestMessage.Content = new StringContent(
                    actionJson, Encoding.UTF8, "application/json");

                var response = await this.httpClient.SendAsync(requestMessage);

                plugin.Debug("Finished uploading data for " + dataPath);

                // A failing status is only reported. The action id is still read from the
                // response.
                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    plugin.WriteError("Error Receive" + response?.ToString());
                }
                actionId = HttpRequestHelper.GetActionId(response);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("UploadVariantData failed " + ex.Message);
            }

            return actionId;
        }

        /// <summary>
        /// Follows the same PUT flow as the single-path upload with the fixed type
        /// "updateStoryHeight", but without the client instance header. It returns null on any
        /// exception.
        /// </summary>
        public async Task<string> UploadStoryHeight(
            string variantId, StoryHeightPayLoad storyHeight, IPluginConfiguration plugin)
        {
            string actionId = null;

            try
            {
                ZensavoAction zensavoAction = new ZensavoAction() { Type = "updateStoryHeight", Payload = storyHeight };

                var actionJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    zensavoAction, Newtonsoft.Json.Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var actionUrl = await HttpRequestHelper.GetActionUrl(user, variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Put, actionUrl, user.AccessToken, plugin);

                requestMessage.Content = new StringContent(
                    actionJson, Encoding.UTF8, "application/json");

                var response = await this.httpClient.SendAsync(requestMessage);

                plugin.Debug("Finished uploading data for inputs/story_height");

                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    plugin.WriteError("Error Receive" + response?.ToString());
                }
                actionId = HttpRequestHelper.GetActionId(response);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("UploadStoryHeight failed " + ex.Message);
            }

            return actionId;
        }

        /// <summary>
        /// Same flow with type "setProgram". It writes no debug message on success and returns null
        /// on any exception.
        /// </summary>
        public async Task<string> AssignProgram(string variantId, AssignProgramPayload programPayload, IPluginConfiguration plugin)
        {
            string actionId = null;

            try
            {
                ZensavoAction zensavoAction = new ZensavoAction() { Type = "setProgram", Payload = programPayload };
                  
                var actionJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    zensavoAction, Newtonsoft.Json.Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var actionUrl = await HttpRequestHelper.GetActionUrl(user, variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Put, actionUrl, user.AccessToken, plugin);

                requestMessage.Content = new StringContent(
                    actionJson, Encoding.UTF8, "application/json");

                var response = await this.httpClient.SendAsync(requestMessage);

                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                    plugin.WriteError("Error Assign Program " + response?.ToString());

                actionId = HttpRequestHelper.GetActionId(response);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("Assign Program failed " + ex.Message);
            }

            return actionId;
        }

        /// <summary>
        /// Error handling and the returned id depend on ActionService.UploadAction.
        /// </summary>
        public async Task<string> AssignSpaceType(string variantId, SetSpaceTypePayload spaceTypePayload, IPluginConfiguration plugin)
        {
            var zensavoAction = new ZensavoAction() { Type = "setSpaceType", Payload = spaceTypePayload };

            return await this.actionService.UploadAction(variantId, zensavoAction, plugin);
        }

        /// <summary>
        /// Sent through ActionService with type "removeStoryPlans", like AssignSpaceType.
        /// </summary>
        public async Task<string> RemoveStoryPlans(string variantId, RemoveStoryPlansPayload removeStoryPlans, IPluginConfiguration plugin)
        {
            var zensavoAction = new ZensavoAction() { Type = "removeStoryPlans", Payload = removeStoryPlans };
            return await this.actionService.UploadAction(variantId, zensavoAction, plugin);
        }

        /// <summary>
        /// Builds the request with CreateRequestMessage rather than the WebSocket variant, and
        /// returns no action id. Failures are only logged.
        /// </summary>
        public async Task UploadBuildingName(
          string variantId, BuildingName buildingName, IPluginConfiguration plugin)
        {
            try
            {
                ZensavoAction zensavoAction = new ZensavoAction() { Type = "updateBuildingName", Payload = buildingName };

                var actionJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    zensavoAction, Newtonsoft.Json.Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var actionUrl = await HttpRequestHelper.GetActionUrl(user, variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Put, actionUrl, user.AccessToken, plugin);

                requestMessage.Headers.Add("x-amz-meta-client-instance-id", WebSocketHelper.ClientInstanceId);
                requestMessage.Content = new StringContent(
                    actionJson, Encoding.UTF8, "application/json");

                var response = await this.httpClient.SendAsync(requestMessage);

                plugin.Debug("Finished uploading data for inputs/building_name");
                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    plugin.WriteError("Error Receive" + response?.ToString());
                }
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("UploadBuildingNames failed " + ex.Message);
            }
        }
    }
}
