using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace EvnoLio
{

    /// <summary>
    /// Provides methods for uploading and downloading data
    /// </summary>
    public class PlanTemplateService : BaseZensavoService
    {
        private readonly OrganizationService organizationService;
        private readonly ActionService actionService;
        private readonly ProjectService projectService;
        private readonly VariantDataService variantDataService;

        /// <summary>
        /// This constructor creates all four services itself, using the base class's default client
        /// setup.
        /// </summary>
        public PlanTemplateService() : base() 
        {
            organizationService = new OrganizationService();
            actionService = new ActionService();
            projectService = new ProjectService();
            variantDataService = new VariantDataService();
        }


        // Use this constructor when you are using external http client
        public PlanTemplateService(HttpClient httpClient, OrganizationService organizationService) : base(httpClient)
        {
            // Only the organization service is supplied by the caller. The action, project and
            // variant-data services are still created fresh here.
            this.organizationService = organizationService;
            actionService = new ActionService();
            projectService = new ProjectService();
            variantDataService = new VariantDataService();
        }

        /// <summary>
        /// Fetch list of all plan templates for an organization
        /// 
        /// Parameters:
        /// - organizationId (string): Id of organization, if empty use users default organization
        /// - tagList (Json As String): Tags to fetch, empty collection fetches all
        /// - plugin (IPluginConfiguration): IPluginConfiguration for plugin using this method
        /// 
        /// Returns:
        /// - planTemplateList: List of PlanTemplateIds
        /// </summary>
        public async Task<List<PlanTemplateId>> FetchPlanTemplateList(string organizationId, List<string> tagList, IPluginConfiguration plugin)
        {
            // Starting with an empty list means a failed request returns an empty list, not null,
            // so callers cannot tell a failure from no templates.
            var planTemplateList = new List<PlanTemplateId>();
            try
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                // generate tags parameter, which we got passed as list
                string tags = "";
                // The tags are joined with commas, for example ["a","b"] gives "a,b". An empty
                // list gives an empty tags value, which the parameter doc says fetches all.
                foreach (string tag in tagList)
                {
                    if (tags.Length > 0)
                        tags += ",";
                    tags += Uri.EscapeDataString(tag);
                }

                string url = "";
                // Only the exact empty string selects the user's own templates. Any other value is
                // sent as orgIds.
                if (organizationId == "") // Get users default organization's plan templates
                    url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user?.Id + "/plan_templates?tags=" + tags + "&select=id";
                else // Get list from organization specified
                    url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/plan_templates?orgIds=" + organizationId + "&tags=" + tags + "&select=id";

                var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);

                var response = await httpClient.SendAsync(message);
                HttpRequestHelper.EnsureSuccessStatusCode(response);

                string responseBody = await response.Content?.ReadAsStringAsync();
                // Only the ids are requested through select=id, so the response is deserialized
                // into PlanTemplateId rather than PlanTemplate.
                planTemplateList = JsonConvert.DeserializeObject<List<PlanTemplateId>>(responseBody);
            }
            catch (System.Exception e)
            {
                plugin.Debug("Failed FetchPlanTemplateList " + e.Message);
            }
            return planTemplateList;
        }

        /// <summary>
        /// Fetch an Zensavo PlanTemplate by id
        /// 
        /// Parameters:
        /// - planTemplateId (string): Id of the plan template to fetch
        /// - plugin (IPluginConfiguration): IPluginConfiguration for plugin using this method
        /// 
        /// Returns:
        /// - EvnoLio.PlanTemplate, or null if it could not be fetched
        /// </summary>
        public async Task<PlanTemplate> FetchPlanTemplate(string planTemplateId, IPluginConfiguration plugin)
        {
            // Stays null when the user is null or any step throws, so callers must check for null.
            PlanTemplate planTemplate = null;
            string url = "";
            try
            {

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/plan_templates/" + planTemplateId;
                if (user != null)
                {
                    var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);

                    var response = await httpClient.SendAsync(message);
                    HttpRequestHelper.EnsureSuccessStatusCode(response);

                    var responseBody = await response.Content?.ReadAsStringAsync();

                    // GeometryBaseConverter is passed so the geometry fields inside the template
                    // can be deserialized.
                    planTemplate = JsonConvert.DeserializeObject<PlanTemplate>(responseBody, new GeometryBaseConverter());
                }
                else
                    plugin.Debug("Not fetching PlanObject " + planTemplateId + ", user was null");
            }
            catch (Exception e)
            {
                // Failures are reported to Sentry and the debug log but not rethrown.
                Logging.CaptureException(e);
                plugin.Debug("Failed fetching PlanObject from url " + url + " " + e.Message);
            }
            return planTemplate;
        }


        /// <summary>
        /// Upload a PlanObject directly to the server, will show up in organizations' "Library".
        /// 
        /// Parameters:
        /// - planTemplate (Zensavo.PlanTemplate): PlanTemplate to upload to server
        /// - organizationName (string): organization
        /// - plugin (IPluginConfiguration): IPluginConfiguration for plugin using this method
        /// 
        /// Returns:
        /// - string: actionid to track upload progress
        /// </summary>
        public async Task<string> UploadPlanTemplate(PlanTemplate planTemplate, string organizationName, IPluginConfiguration plugin)
        {
            try
            {
                // The organization name is resolved to an id first, because the upload route is
                // keyed by id.
                string organizationId = await organizationService.GetOrganizationId(organizationName, plugin);

                // Drop down to prevent encoding issues
                string planTemplateJson = JsonConvert.SerializeObject(planTemplate, Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Post, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/orgs/" + organizationId + "/plan_templates", user.AccessToken, plugin);
                                
                requestMessage.Content = new StringContent(planTemplateJson, Encoding.UTF8, "application/json");
                var response = await httpClient.SendAsync(requestMessage);

                // A non-success status becomes an exception whose message is the response body, so
                // the body reaches the error log below.
                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    string content = await response.Content.ReadAsStringAsync();

                    throw new Exception(content);
                }

                // The returned id identifies the server action that tracks the upload's progress.
                var actionId = HttpRequestHelper.GetActionId(response);

                plugin.Debug("Finished uploading data for PlanTemplate " + planTemplate?.Name);
                return actionId;
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("UploadPlanTemplate failed " + ex.Message);
                // A plain rethrow keeps the original stack. Unlike the fetch methods, upload
                // failures reach the caller.
                throw;
            }
        }

        /// <summary>
        /// Upload a Plan Template directly to the Users "Library".
        /// 
        /// Parameters:
        /// - planTemplate (Zensavo.PlanTemplate): PlanTemplate to upload to server
        /// - plugin (IPluginConfiguration): IPluginConfiguration for plugin using this method
        /// 
        /// Returns:
        /// - string: actionid to track upload progress
        /// </summary>
        public async Task<string> UploadPlanTemplateUser(PlanTemplate planTemplate, IPluginConfiguration plugin)
        {
            try
            {
                // Serialize the plan template to JSON
                string planTemplateJson = JsonConvert.SerializeObject(planTemplate, Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                // Get the user authentication
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                // Create a request message to send our HTTP-POST to the user's plan templates end point
                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Post, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user.Id + "/plan_templates", user.AccessToken, plugin);


                 // Content details            
                requestMessage.Content = new StringContent(planTemplateJson, Encoding.UTF8, "application/json");
                var response = await httpClient.SendAsync(requestMessage);

                // Did that work? No then throw exception with the response content
                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    string content = await response.Content.ReadAsStringAsync();

                    // The exception message carries the raw response body to the catch below.
                    throw new Exception(content);
                }

                // Get the Action Id for our upload and return it
                var actionId = HttpRequestHelper.GetActionId(response);

                plugin.Debug("Finished uploading data for PlanTemplate " + planTemplate?.Name);
                return actionId;
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError("UploadPlanTemplate failed " + ex.Message);
                // The exception is logged, then rethrown so the caller sees the failure.
                throw;
            }
        }


        /// <summary>
        /// Update plan templates
        /// 
        /// Parameters:
        /// - variantId (string): VariantId
        /// - planTemplates (List of PlanTemplate): PlanTemplates to update
        /// - plugin (IPluginConfiguration): IPluginConfiguration for plugin using this method
        /// 
        /// Returns:
        /// - string: the actionId 
        /// </summary>
        public async Task<string> UpdatePlanTemplates(string variantId, List<PlanTemplate> planTemplates, IPluginConfiguration plugin)
        {
            // The anonymous payload serializes with a planTemplates property holding the full
            // list, so every template passed in is sent in one action.
            ZensavoAction action = new ZensavoAction()
            {
                Type = "updatePlanTemplates",
                Payload = new
                {
                    planTemplates = planTemplates
                }
            };

            // The action is submitted against the variant, and the returned id is what callers
            // collect.
            return await actionService.UploadAction(variantId, action, plugin);
        }

        /// <summary>
        /// Fetch plan templates from a variant by downloading the plan_templates file directly from the S3 URL in the manifest.
        /// </summary>
        public async Task<List<PlanTemplate>> FetchPlanTemplatesFromVariant(string variantId, IPluginConfiguration plugin)
        {
            try
            {
                var manifest = await projectService.FetchManifestData(variantId, plugin);
                // The path must match the manifest entry exactly. Otherwise an empty list is
                // returned, the same as when there are no templates.
                var ptInfo = manifest?.FirstOrDefault(m => m.Path == "inputs/plan_templates");
                if (ptInfo == null)
                {
                    plugin.Debug("FetchPlanTemplatesFromVariant: inputs/plan_templates not found in manifest");
                    return new List<PlanTemplate>();
                }

                var variantData = await variantDataService.FetchVariantDataFromUrl(ptInfo.Url, plugin);
                // Any result that is not a List<PlanTemplate> is treated as unreadable and yields
                // an empty list.
                if (variantData?.Value is List<PlanTemplate> templates)
                    return templates;

                plugin.Debug("FetchPlanTemplatesFromVariant: could not deserialize plan templates");
                return new List<PlanTemplate>();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. Callers always get a list, never null or an
                // exception.
                Logging.CaptureException(ex);
                plugin.Debug("FetchPlanTemplatesFromVariant failed: " + ex.Message);
                return new List<PlanTemplate>();
            }
        }

        /// <summary>
        /// Map windows to the story's plan template(s) based on storyId.
        /// Stories are fetched to read planTemplateId/globalTransform; windows are matched by storyId.
        /// A single plan template may have multiple stories, in which case only one story per template is
        /// stamped (Aspects apply the same global transform across stories, so the choice is arbitrary).
        /// </summary>
        public async Task<List<string>> UploadWindowsToPlanTemplates(string variantId, WindowUploadPayload payload, Func<List<Window>, Story, List<Window>> transformWindows, IPluginConfiguration plugin)
        {
            // Copying the keys into a set means each story id is considered once.
            var storyIds = new HashSet<string>(payload.WindowsByStoryId.Keys);

            // Only stories that are keys of WindowsByStoryId are looked up. Ids the stories file
            // lacks are dropped without a log.
            return await UploadToPlanTemplates(variantId, storyIds, nameof(UploadWindowsToPlanTemplates), (planTemplate, story) =>
            {
                // Returning false tells UploadToPlanTemplates to send nothing for this template.
                if (!payload.WindowsByStoryId.TryGetValue(story.Id, out var windows))
                    return false;

                // The template object from the downloaded list is modified in place. Its Windows
                // field is replaced, not merged.
                planTemplate.Windows = transformWindows(windows, story);
                return true;
            }, plugin);
        }


        /// <summary>
        /// Map balconies to the story's plan template(s) based on storyId.
        /// Stamps all balconies for the story into the matching plan template's "Balconies" field.
        /// </summary>
        public async Task<List<string>> UploadBalconiesToPlanTemplates(string variantId, BalconyUploadPayload payload, Func<List<PlanBalcony>, Story, List<PlanBalcony>> transformBalconies, IPluginConfiguration plugin)
        {
            // Copying the keys into a set means each story id is considered once.
            var storyIds = new HashSet<string>(payload.BalconiesByStoryId.Keys);

            return await UploadToPlanTemplates(variantId, storyIds, nameof(UploadBalconiesToPlanTemplates), (planTemplate, story) =>
            {
                // Returning false tells UploadToPlanTemplates to send nothing for this template.
                if (!payload.BalconiesByStoryId.TryGetValue(story.Id, out var balconies))
                    return false;

                var transformed = transformBalconies(balconies, story);

                // transformBalconies returns null when this story's transform is unusable.
                // Skip this template entirely rather than upload balconies in the wrong coordinate space.
                if (transformed == null)
                {
                    plugin.Debug(nameof(UploadBalconiesToPlanTemplates) + ": story " + story.Id + " has an unusable globalTransform, skipping template " + planTemplate.Id);
                    return false;
                }

                // Only a non-null result reaches this line, so Balconies is never set to null
                // here.
                planTemplate.Balconies = transformed;
                return true;
            }, plugin);
        }


        /// <summary>
        /// Shared helper: resolves each target story to its plan template (via the story's planTemplateId) and
        /// applies the given transform. Each matching plan template is then sent in its own updatePlanTemplates
        /// action. If multiple target stories map to the same plan template, only one is applied per template
        /// (Aspects output is effectively invariant to which story in a template is used), and other stories
        /// sharing the template are logged.
        /// </summary>
        private async Task<List<string>> UploadToPlanTemplates(string variantId, HashSet<string> storyIds, string operation, Func<PlanTemplate, Story, bool> apply, IPluginConfiguration plugin)
        {
            var actionIds = new List<string>();
            try
            {
                var manifest = await projectService.FetchManifestData(variantId, plugin);
                // The paths must match the manifest entries exactly. If either entry is absent,
                // nothing is uploaded.
                var storiesInfo = manifest?.FirstOrDefault(m => m.Path == "outputs/stories");
                var ptInfo = manifest?.FirstOrDefault(m => m.Path == "inputs/plan_templates");
                if (storiesInfo == null || ptInfo == null)
                {
                    plugin.Debug(operation + ": missing outputs/stories or inputs/plan_templates in manifest");
                    return actionIds;
                }

                // Both files are fetched concurrently, and both must finish before either result
                // is read.
                var storiesTask = variantDataService.FetchVariantDataFromUrl(storiesInfo.Url, plugin);
                var ptTask = variantDataService.FetchVariantDataFromUrl(ptInfo.Url, plugin);
                await Task.WhenAll(storiesTask, ptTask);

                // Task.WhenAll has already completed both downloads, so Result does not block
                // here. Anything other than a List<Story>, including a null result, ends the
                // operation with no actions.
                if (!(storiesTask.Result?.Value is List<Story> stories))
                {
                    plugin.Debug(operation + ": could not deserialize stories");
                    return actionIds;
                }

                // Map story -> plan template id from stories
                var storyToPlanTemplate = new Dictionary<string, string>();
                foreach (var story in stories)
                {
                    // Stories with no PlanTemplateId are left out, so their payload entries are
                    // never applied. If a story id repeats, the first occurrence wins.
                    if (story.PlanTemplateId != null && !storyToPlanTemplate.ContainsKey(story.Id))
                        storyToPlanTemplate.Add(story.Id, story.PlanTemplateId);
                }

                // Group target stories by plan template; multiple stories can share a template
                var storyIdsByTemplate = new Dictionary<string, HashSet<string>>();
                foreach (var storyId in storyIds)
                {
                    if (!storyToPlanTemplate.ContainsKey(storyId))
                        continue;

                    var ptId = storyToPlanTemplate[storyId];
                    if (!storyIdsByTemplate.ContainsKey(ptId))
                        storyIdsByTemplate[ptId] = new HashSet<string>();
                    storyIdsByTemplate[ptId].Add(storyId);
                }

                // A missing or undeserializable plan template file becomes an empty list. No
                // template then matches, and the method returns an empty list instead of failing.
                var planTemplates = ptTask.Result?.Value as List<PlanTemplate> ?? new List<PlanTemplate>();
                var planTemplateById = new Dictionary<string, PlanTemplate>();
                foreach (var pt in planTemplates)
                {
                    // If a template id repeats, only the first template with that id is stamped
                    // and sent.
                    if (!planTemplateById.ContainsKey(pt.Id))
                        planTemplateById.Add(pt.Id, pt);
                }

                // Stamp each plan template once, using a single story that maps to it, then send one
                // updatePlanTemplates action per stamped template.
                
                foreach (var kvp in storyIdsByTemplate)
                {
                    if (!planTemplateById.TryGetValue(kvp.Key, out var planTemplate))
                        continue;

                    // Find a story mapped to this template with a usable globalTransform so we can rotate its geometry.
                    var matchingStory = stories.FirstOrDefault(s => kvp.Value.Contains(s.Id) && s.GlobalTransform != null);

                    // If no story for this template has a transform, the template is skipped
                    // silently and no action is sent for it.
                    if (matchingStory == null)
                    {
                        continue;
                    }

                    // The listed stories all get the same stamped result, taken from matchingStory
                    // alone.
                    if (kvp.Value.Count > 1)
                        plugin.Debug(operation + ": stories [" + string.Join(", ", kvp.Value) + "] share plan template " + planTemplate.Id + "; using " + matchingStory.Id + " for all of them");

                    // Apply the transform using just the matching story
                    var applied = apply(planTemplate, matchingStory);
                    // A false result means apply chose not to stamp this template, so no update is
                    // sent for it. Example: the story has no payload entry, or its balcony
                    // transform returned null.
                    if (!applied)
                    {
                        continue;
                    }

                    // Update single planTemplate in ZensavoAction
                    try
                    {
                        // Each template goes in its own action, so one failed upload does not stop
                        // the others. A null action id is not recorded, so the result can hold
                        // fewer ids than templates stamped.
                        var actionId = await UpdatePlanTemplates(variantId, new List<PlanTemplate> { planTemplate }, plugin);
                        if (actionId != null)
                            actionIds.Add(actionId);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged, and the loop moves on to the next template.
                        Logging.CaptureException(ex);
                        plugin.Debug(operation + ": batch failed for template " + planTemplate.Id + ": " + ex.Message);
                    }
                }

                return actionIds;
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                plugin.WriteError(operation + " failed " + ex.Message);
                // On an outer failure, the ids of any actions already sent are still returned, so
                // a non-empty result can come from a partial run.
                return actionIds;
            }
        }
    }
}
