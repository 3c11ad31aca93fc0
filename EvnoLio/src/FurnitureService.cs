/*
 * Wraps a REST API for plan object templates. Each method gets an authenticated user from
 * AuthHelper and builds an https URL from the plugin's ApiBaseUrl setting. It sends the request
 * with the user's access token through the httpClient from BaseZensavoService and maps the JSON to
 * FurnitureObject with Newtonsoft.Json. Creating and fetching by id or tags log failures and
 * return null, while the project fetch and the upload log and rethrow, so callers must handle both
 * styles.
 */
using Zensavo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Linq;




namespace EvnoLio
{
    /// <summary>
    /// Both constructors only forward to the base, so which HttpClient is used is settled there or
    /// by the caller.
    /// </summary>
    public class FurnitureService : BaseZensavoService
    {

        public FurnitureService() : base()
        {
        }
        
        /// <summary>
        /// Lets a caller supply its own HttpClient, such as the shared one from
        /// HttpClientFactory.GetClient.
        /// </summary>
        public FurnitureService(HttpClient httpClient) : base(httpClient)
        {
        }

        /// <summary>
        /// Creates a template owned by the organization organizationId and returns what the server
        /// sends back, or null when authentication, the request or parsing fails; failures are
        /// logged and never thrown.
        /// </summary>
        public async Task<FurnitureObject> CreateFurnitureObject(string organizationId, string name, IPluginConfiguration plugin)
        {
            // The timer spans the whole attempt, and the finally block logs the elapsed time for
            // success and failure alike.
            var sw = Stopwatch.StartNew();

            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                // Only the name is set on the new object before it is serialized with
                // HttpRequestHelper.IgnoreNullSettings.
                string bodyJson = JsonConvert.SerializeObject(new FurnitureObject(name), formatting: Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Post, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/orgs/" + organizationId + "/plan_object_templates", user.AccessToken, plugin);

                requestMessage.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                var response = await httpClient.SendAsync(requestMessage);
                HttpRequestHelper.EnsureSuccessStatusCode(response);
                var responseBody = await response.Content.ReadAsStringAsync();

                // If the responsebody starts with a [ it is an array. If it does then pick the first one
                FurnitureObject furnitureObject;
                // A body such as [{"name":"Sofa"}] takes the list branch and yields its first
                // element; an empty array [] makes the [0] index throw, which the catch turns into
                // a null result.
                if (!responseBody.StartsWith("["))
                    furnitureObject = JsonConvert.DeserializeObject<FurnitureObject>(responseBody);
                else
                    furnitureObject = JsonConvert.DeserializeObject<List<FurnitureObject>>(responseBody)[0];

                return furnitureObject;
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError("Failed Creating PlanObject " + e.ToString());
            }
            finally
            {
                sw.Stop();
                plugin.Debug("CreatePlanObject finished in " + sw.ElapsedMilliseconds + "ms");
            }

            // Reached only after the catch block has logged an exception.
            return null;
        }

        /// <summary>
        /// Same flow as the organization overload, but the template is posted under /v1/users/ with
        /// the authenticated user's own Id.
        /// </summary>
        public async Task<FurnitureObject> CreateFurnitureObject(string name, IPluginConfiguration plugin)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                string bodyJson = JsonConvert.SerializeObject(new FurnitureObject(name), formatting: Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Post, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user.Id + "/plan_object_templates", user.AccessToken, plugin);

                requestMessage.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                var response = await httpClient.SendAsync(requestMessage);
                HttpRequestHelper.EnsureSuccessStatusCode(response);
                var responseBody = await response.Content.ReadAsStringAsync();

                // If the responsebody starts with a [ it is an array. If it does then pick the first one
                FurnitureObject furnitureObject;
                // Same array-or-object handling as the organization overload: the first element is
                // taken from an array body.
                if (!responseBody.StartsWith("["))
                    furnitureObject = JsonConvert.DeserializeObject<FurnitureObject>(responseBody);
                else
                    furnitureObject = JsonConvert.DeserializeObject<List<FurnitureObject>>(responseBody)[0];

                return furnitureObject;
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError("Failed Creating PlanObject " + e.ToString());
            }
            finally
            {
                sw.Stop();
                plugin.Debug("CreatePlanObject finished in " + sw.ElapsedMilliseconds + "ms");
            }

            return null;
        }



        /// <summary>
        /// Returns null both when the user is null and when the request fails; failures go only to
        /// the Debug log, not to WriteError.
        /// </summary>
        public async Task<FurnitureObject> FetchPlanObject(string id, IPluginConfiguration plugin)
        {
            FurnitureObject furnitureObject = null;
            // Starts as an empty string so the catch message can still be built if an exception
            // occurs before the URL is assigned.
            string url = "";
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/plan_object_templates/" + id;

                if (user != null)
                {
                    var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
                    var response = await httpClient.SendAsync(requestMessage);
                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    // GeometryBaseConverter is applied here and in the upload, but not when
                    // parsing the responses of the create methods.
                    furnitureObject = JsonConvert.DeserializeObject<FurnitureObject>(responseBody, new GeometryBaseConverter());
                }
                else
                {
                    plugin.Debug("Not fetching PlanObject " + id + ", user was null");
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("Failed fetching PlanObject from url " + url + " " + e.Message);
            }

            return furnitureObject;
        }


        /// <summary>
        /// Lists the current user's templates that match tagFilter; the select query asks only for
        /// id, name and type. Returns null when the user is null or on failure.
        /// </summary>
        public async Task<List<FurnitureObject>> FetchPlanObjects(string tagFilter, IPluginConfiguration plugin)
        {
            List<FurnitureObject> furnitureObjects = null;
            string url = "";
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                // Uri.EscapeDataString throws on null, so a missing filter becomes an empty tags
                // parameter instead; a filter of "chair table" is sent as "chair%20table".
                if (tagFilter == null) tagFilter = "";
                
                // user?.Id lets the URL be built even for a null user, so the Debug message in the
                // catch path can still show it; the null user is handled by the check below.
                url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user?.Id + "/plan_object_templates?select=id,name,type&tags="+Uri.EscapeDataString(tagFilter);

                if (user != null)
                {
                    var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
                    var response = await httpClient.SendAsync(requestMessage);
                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    furnitureObjects = JsonConvert.DeserializeObject<List<FurnitureObject>>(responseBody, new GeometryBaseConverter());
                }
                else
                {
                    plugin.Debug("Not fetching PlanObjects, user was null");
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("Failed fetching PlanObjects from url " + url + " " + e.Message);
            }

            return furnitureObjects;
        }

        
        /// <summary>
        /// Organization variant of the tag listing: the path uses organizationId, while the user is
        /// still needed for its access token.
        /// </summary>
        public async Task<List<FurnitureObject>> FetchPlanObjects(string organizationId, string tagFilter, IPluginConfiguration plugin)
        {
            List<FurnitureObject> furnitureObjects = null;
            string url = "";
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                if (tagFilter == null) tagFilter = "";
                
                url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/orgs/" + organizationId + "/plan_object_templates?select=id,name,type&tags="+Uri.EscapeDataString(tagFilter);

                if (user != null)
                {
                    var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
                    var response = await httpClient.SendAsync(requestMessage);
                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    furnitureObjects = JsonConvert.DeserializeObject<List<FurnitureObject>>(responseBody, new GeometryBaseConverter());
                }
                else
                {
                    plugin.Debug("Not fetching PlanObjects, user was null");
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("Failed fetching PlanObjects from url " + url + " " + e.Message);
            }

            return furnitureObjects;
        }


        /// <summary>
        /// Unlike the other fetches, this returns an empty list when the user is null and rethrows
        /// after logging on failure.
        /// </summary>
        public async Task<List<FurnitureObject>> FetchPlanObjectTemplate(string projectId, IPluginConfiguration plugin)
        {
            var planObjects = new List<FurnitureObject>();
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user != null)
                {
                    string url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/projects/" + projectId + "/plan_object_templates";
                    var paginatedFetcher = new PaginatedJsonFetcher(httpClient, url);
                    // PaginatedJsonFetcher gathers the results across pages into one list; the 25
                    // is passed straight through to it.
                    planObjects = await paginatedFetcher.FetchAllJsonAsync<FurnitureObject>(user.AccessToken, plugin, 25);
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError("Failed fetching plan object template " + projectId + " " + e.Message);
                throw;
            }

            return planObjects;
        }


        /// <summary>
        /// PATCHes the template named by furnitureObject.Id and returns the value
        /// HttpRequestHelper.GetActionId reads from the response. Every failure reaches the caller
        /// as an ApplicationException.
        /// </summary>
        public async Task<string> UploadFurnitureObject(FurnitureObject furnitureObject, IPluginConfiguration plugin)
        {
            try
            {
                // The id is kept locally so it can go into the URL while the body is serialized
                // without it.
                var id = furnitureObject.Id; // need to make sure we don't pass id in the body
                furnitureObject.Id = null;
                string bodyJson = JsonConvert.SerializeObject(furnitureObject,
                    formatting: Formatting.Indented, new JsonSerializerSettings
                    {
                        Converters = new JsonConverter[] { new GeometryBaseConverter() }
                    });
                // Restores the caller's Id after serialization; if SerializeObject throws, this
                // line is skipped and Id stays null on the caller's object.
                furnitureObject.Id = id;

                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                var url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/plan_object_templates/" + id;
                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(new HttpMethod("PATCH"), url, user.AccessToken, plugin);
                requestMessage.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                var httpResponse = await httpClient.SendAsync(requestMessage);
                
                // On a non-success status the response text is logged, then an
                // ApplicationException with the status code is thrown. The catch below logs it a
                // second time and rethrows it unchanged.
                if (!HttpRequestHelper.IsSuccessStatusCode(httpResponse))
                {
                    plugin.WriteError("Error uploading PlanObject " + httpResponse?.ToString());
                    throw new ApplicationException("Error uploading PlanObject " + httpResponse.StatusCode);
                }

                return HttpRequestHelper.GetActionId(httpResponse);
            }

            catch (ApplicationException e)
            {
                Logging.CaptureException(e);
                plugin.WriteError(e.ToString());
                throw;
            }
            // rethrow after our logging
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError(e.ToString());
                throw new ApplicationException("Unhandled exception when uploading PlanObject", e);
            }
        }
        
    }
}
