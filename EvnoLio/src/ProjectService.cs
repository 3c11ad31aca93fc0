/*
 * Wraps a remote REST API for plugin version checks, projects and variants. Each call reads the
 * ApiBaseUrl setting from the plugin and builds an https URL from it. Most calls also get an
 * authenticated user from AuthHelper and pass that user's access token to HttpRequestHelper, which
 * builds the request. Requests go through the inherited httpClient, the status is checked with
 * HttpRequestHelper, and the JSON body is read with Newtonsoft. Failures are handled in different
 * ways: some methods log and return null, FetchManifestData logs and rethrows, and FetchVariants
 * and CheckPluginVersion catch nothing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sentry;


namespace EvnoLio
{

    /// <summary>
    /// Holds no state of its own; every request goes through the httpClient that the base class
    /// holds.
    /// </summary>
    public class ProjectService : BaseZensavoService
    {

        public ProjectService() : base()
        {
        }
        /// <summary>
        /// Hands the given client to the base class, so every request in this class is sent through
        /// it.
        /// </summary>
        public ProjectService(HttpClient httpClient) : base(httpClient)
        {
        }

        /// <summary>
        /// Gives true only when the server answers 426 Upgrade Required; every other status, errors
        /// included, gives false. No access token is passed, and exceptions from SendAsync reach
        /// the caller.
        /// </summary>
        public async Task<bool> CheckPluginVersion(IPluginConfiguration plugin)
        {
            
            var requestMessage = HttpRequestHelper.CreateRequestMessage(
                HttpMethod.Get,
                "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/plugins/check_version_allowed", null, plugin);


            var response = await httpClient.SendAsync(requestMessage);

            
            // For example, a 200 or a 500 gives false, and a 426 gives true.
            if (response.StatusCode != HttpStatusCode.UpgradeRequired)
            {
                return false;
            }

            return true;

        }
        /// <summary>
        /// A null orgId lists the user's projects, and any other orgId lists that organisation's
        /// projects. A non-empty SuperUserProjectAccess overrides both and fetches one project. The
        /// result is null when there is no user or when anything in the try block throws.
        /// </summary>
        public async Task<List<Project>> FetchProjects(string orgId, IPluginConfiguration plugin)
        {
            // Declared outside the try block so the catch can report it; it stays null if the
            // failure comes before the URL is built.
            string requestUri = null;
            try
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user == null) {
                    plugin.Debug("FetchProjects user authentication failed user is null");
                    return null;
                }

                requestUri = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1";
                if (orgId == null)
                    requestUri += "/users/" + user.Id + "/projects" + HttpRequestHelper.ProjectExclude;
                else
                    requestUri += "/orgs/" + orgId + "/projects" + HttpRequestHelper.ProjectExclude;

                // In this case the whole URL is replaced, so the ProjectExclude suffix is dropped.
                var projectAccessId = plugin.SuperUserProjectAccess();
                bool singleProject = !string.IsNullOrEmpty(projectAccessId);
                if (singleProject)
                {
                    requestUri = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/projects/" + projectAccessId;
                }
                
                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, requestUri, user.AccessToken, plugin);

                // The request is cancelled after 30 seconds, and the resulting exception is caught
                // below like any other failure.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var response = await httpClient.SendAsync(requestMessage, cts.Token);

                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    List<Project> projects;
                    // The single-project endpoint returns one object rather than an array, so it
                    // is wrapped in a one-element list to keep the return type the same.
                    if (!singleProject) 
                        projects = JsonConvert.DeserializeObject<List<Project>>(responseBody);
                    else
                    {
                        projects = new List<Project>();
                        projects.Add(JsonConvert.DeserializeObject<Project>(responseBody));
                    }
                    
                    // Sorts by Name with the default string comparer; an empty list stays empty.
                    return projects.OrderBy(p => p.Name).ToList();                    
                }

            }
            catch (Exception e)
            {
                // org_scope depends only on orgId, so it still says "organization" or "user" when
                // the single-project URL was used.
                var tags = new Dictionary<string, string>
                {
                    { "operation", "FetchProjects" },
                    { "org_scope", orgId != null ? "organization" : "user" },
                    { "error_type", e.GetType().Name }
                };
                var extras = new Dictionary<string, object>
                {
                    { "request_uri", requestUri }
                };
                // org_id is added only when there is one, so user-scoped failures carry no such
                // key.
                if (orgId != null) extras.Add("org_id", orgId);
                
                Logging.CaptureExceptionWithContext(e, tags, extras);
                plugin.WriteError("Failed Loading Projects" + (orgId != null ? " for org '" + orgId + "'" : "") + ": " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Fetches one project by id, with the same 30-second limit and the same
        /// log-and-return-null handling as FetchProjects.
        /// </summary>
        public async Task<Project> FetchProject(string id, IPluginConfiguration plugin)
        {
            string requestUri = null;

            try
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user == null) {
                    plugin.Debug("FetchProject user authentication failed user is null");
                    return null;
                }

                requestUri = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/projects/" + id;
                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, requestUri, user.AccessToken, plugin);
                
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var response = await httpClient.SendAsync(requestMessage, cts.Token);

                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<Project>(responseBody);
                }

            }
            catch (Exception e)
            {
                var tags = new Dictionary<string, string>
                {
                    { "operation", "FetchProject" },
                    { "error_type", e.GetType().Name }
                };
                var extras = new Dictionary<string, object>
                {
                    { "project_id", id },
                    { "request_uri", requestUri }
                };
                
                Logging.CaptureExceptionWithContext(e, tags, extras);
                plugin.WriteError("Failed Loading Project '" + id + "': " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Unlike the other fetches, this method catches nothing. A null user gives null, as in
        /// the other fetches, and HTTP or JSON errors go straight to the caller.
        /// </summary>
        public async Task<List<Variant>> FetchVariants(string projectId, IPluginConfiguration plugin)
        {
            var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
            if (user == null) return null;
            var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/projects/" + projectId, user.AccessToken, plugin);

            // No timeout token is passed here, unlike FetchProjects and FetchProject.
            var response = await httpClient.SendAsync(requestMessage);

            HttpRequestHelper.EnsureSuccessStatusCode(response);
            var responseBody = await response.Content.ReadAsStringAsync();
            var project = JsonConvert.DeserializeObject<Project>(responseBody);
            // Only the project's Variants list is returned; the rest of the project is discarded.
            return project.Variants;
        }

        /// <summary>
        /// Gives null when there is no user or when any step throws; the exception is logged and
        /// passed to the plugin as an error message.
        /// </summary>
        public async Task<Variant> FetchVariant(string variantId, IPluginConfiguration plugin)
        {
            Variant variant = null;
            try
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user != null)
                {
                    var requestMessage = HttpRequestHelper.CreateRequestMessage(
                        HttpMethod.Get,
                        "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/variants/" + variantId, user.AccessToken, plugin);

                    var response = await httpClient.SendAsync(requestMessage);

                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // Two custom converters are passed only here; CreateVariant reads its Variant
                    // without them.
                    variant = JsonConvert.DeserializeObject<Variant>(responseBody, new VariantDataConverter(),
                        new GeometryBaseConverter());
                }
            }
            catch(Exception e)
            {
                // Logs without the tags and extras that the other fetches attach.
                Logging.CaptureException(e);
                plugin.WriteError("Failed fetching variant " + variantId + " " + e.Message);
            }
            return variant;
        }

        /// <summary>
        /// Reads the variant's data manifest and turns each metadata path into a download URL under
        /// the variant's data endpoint. When there is no user it gives null, and an empty metadata
        /// set gives an empty list.
        /// </summary>
        public async Task<List<VariantDataInfo>> FetchManifestData(string variantId, IPluginConfiguration plugin)
        {
            // The timing covers authentication, the request and parsing; an exception skips the
            // debug line because of the rethrow.
            var sw = Stopwatch.StartNew();
            var variantDatas = new List<VariantDataInfo>();
            ManifestData manifestData = null;
            try
            {
                
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user != null)
                {
                    var url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/variants/" + variantId + "/data/manifest";
                    var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
            
                    var response = await httpClient.SendAsync(requestMessage);
            
                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    manifestData = JsonConvert.DeserializeObject<ManifestData>(responseBody);
                   
                }
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError("Failed fetching variant datas " + variantId + " " + e.Message);
                // A bare throw keeps the original stack trace for the caller after logging.
                throw;
            }

            sw.Stop();
            plugin.Debug("VariantDatas finished in " + sw.ElapsedMilliseconds + " ms");
            var baseUrl = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/variants/" + variantId + "/data/";
            // If the user was null, there is no manifest: this gives null, as the sibling fetches
            // do without a user.
            if (manifestData == null) return null;
            // Entries follow the order in which MetaData enumerates its keys, and each is looked
            // up again by its path to read FilePath.
            foreach (var path in manifestData.Data.MetaData.Keys)
            {
                variantDatas.Add(new VariantDataInfo()
                {
                    Path = path,
                    Url = baseUrl + manifestData.Data.MetaData[path].FilePath
                });
            }

            return variantDatas;
        }
        /// <summary>
        /// POSTs a new variant to the project and returns the server's Variant, or null when there
        /// is no user or when anything in the try block throws.
        /// </summary>
        public async Task<Variant> CreateVariant(string projectId, string name, IPluginConfiguration plugin)
        {
            string requestUri = null;
            try
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                if (user == null)
                {
                    plugin.Debug("CreateVariant user authentication failed user is null");
                    return null;
                }

                requestUri = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/projects/" + projectId + "/variants";
                // The anonymous object serialises as {"name": ...}, using the parameter's
                // lowercase name as the JSON key; a null name gives {"name":null}.
                var bodyJson = JsonConvert.SerializeObject(new
                {
                    name
                });
                var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Post, requestUri, user.AccessToken, plugin);
                // The body must be attached before SendAsync, because the message is only sent
                // inside the timeout block.
                requestMessage.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var response = await httpClient.SendAsync(requestMessage, cts.Token);

                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    var responseBody = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<Variant>(responseBody);
                }
            }
            catch (Exception e)
            {
                // These tags follow the same layout as the other fetches, so failures can be told
                // apart by operation.
                var tags = new Dictionary<string, string>
                {
                    { "operation", "CreateVariant" },
                    { "error_type", e.GetType().Name }
                };
                var extras = new Dictionary<string, object>
                {
                    { "project_id", projectId },
                    { "variant_name", name },
                    { "request_uri", requestUri }
                };
                
                Logging.CaptureExceptionWithContext(e, tags, extras);
                // The message names both the variant and the project so that a failed create can
                // be traced from the plugin log alone.
                plugin.WriteError("Failed creating variant '" + name + "' in project '" + projectId + "': " + e.Message);
            }
            return null;
        }
        
    }
}
