/*
 * Wraps the job endpoints of an HTTP API: it posts a plan-generation request, reads a job's
 * status, and fetches a job's results one at a time, for one scope, or for three scopes at once.
 * Each request method gets the authenticated user, builds an https URL from the plugin's
 * "ApiBaseUrl" setting, sends the request with the user's access token through the inherited
 * httpClient, and deserializes the JSON reply with Newtonsoft. Failures are passed to
 * Logging.CaptureException and reported to the plugin, then rethrown. Methods that accept a
 * cancellation token rethrow OperationCanceledException without logging it.
 * GetJobResultsMultiScope starts three GetJobResults calls before awaiting any of them, so the
 * requests overlap, and AwaitScope turns a failed scope into an empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoLio
{
    /// <summary>
    /// Job API wrapper for creating and polling Zensavo jobs.
    /// </summary>
    public class JobService : BaseZensavoService
    {
        /// <summary>
        /// Creates a jobs service with the default HTTP client.
        /// </summary>
        public JobService()
        {
        }

        /// <summary>
        /// Creates a jobs service with a custom HTTP client.
        /// </summary>
        public JobService(HttpClient httpClient) : base(httpClient)
        {
        }

        /// <summary>
        /// Start a Generate Plan job.
        /// </summary>
        public async Task<GeneratePlanJob> StartGeneratePlan(GeneratePlan request, IPluginConfiguration plugin)
        {
            // Any failure below, including authentication, the HTTP call or deserialization, is
            // captured and written to the plugin as an error, then rethrown with `throw;` so the
            // original stack trace is kept.
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                string url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/jobs";

                // Serializes the request compactly with HttpRequestHelper.IgnoreNullSettings
                // before it becomes the POST body.
                var body = JsonConvert.SerializeObject(request, Formatting.None, HttpRequestHelper.IgnoreNullSettings);
                var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Post, url, user.AccessToken, plugin);
                message.Content = new StringContent(body, Encoding.UTF8, "application/json");

                // No cancellation token is passed, so this POST cannot be cancelled by a caller.
                var response = await httpClient.SendAsync(message);
                // Unlike the GET methods, this reads the error body so that the exception message
                // carries the server's reply along with the status code.
                if (!HttpRequestHelper.IsSuccessStatusCode(response))
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // This exception also goes through the catch below, which adds its own
                    // "StartGeneratePlan failed" prefix before writing it to the plugin.
                    throw new System.Exception($"StartGeneratePlan failed {response.StatusCode}: {content}");
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<GeneratePlanJob>(responseBody);
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                plugin.WriteError("StartGeneratePlan failed " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Get a job status by ID.
        /// </summary>
        public async Task<GeneratePlanJob> GetJob(string jobId, IPluginConfiguration plugin)
        {
            // Failures here go only to plugin.Debug, not WriteError, before the rethrow.
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                // jobId is placed into the path as given, with no escaping, unlike the query
                // values in GetJobResults.
                string url = "https://" + plugin.GetSetting("ApiBaseUrl") + $"/v1/jobs/{jobId}";

                var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
                var response = await httpClient.SendAsync(message);
                HttpRequestHelper.EnsureSuccessStatusCode(response);

                var responseBody = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<GeneratePlanJob>(responseBody);
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("GetJob failed " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the results for a Generate Plan job, scoped by <c>ownerId</c> when given,
        /// otherwise by <c>visibility</c> (default <c>public</c>).
        /// Returns an empty list if no results exist.
        /// </summary>
        public async Task<List<GeneratePlanResult>> GetJobResults(string jobId, IPluginConfiguration plugin,
            int limit = 16, string ownerId = null, string visibility = null, CancellationToken cancellationToken = default)
        {
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                string url = "https://" + plugin.GetSetting("ApiBaseUrl") + $"/v1/jobs/{jobId}/results";

                // An ownerId takes priority over visibility. For example, ownerId "a b" gives
                // "ownerId=a%20b". A null or empty ownerId with a null visibility gives
                // "visibility=public".
                string scopeParam = !string.IsNullOrEmpty(ownerId)
                    ? $"ownerId={System.Uri.EscapeDataString(ownerId)}"
                    : $"visibility={System.Uri.EscapeDataString(visibility ?? "public")}";

                // The offset is fixed at zero, so only the first page of up to `limit` results is
                // requested. For example, the defaults give
                // "/results?visibility=public&limit=16&offset=0".
                string requestUrl = $"{url}?{scopeParam}&limit={limit}&offset=0";
                var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, requestUrl, user.AccessToken, plugin);
                // Forward cancellation so the in-flight GET drops when the caller cancels.
                var response = await httpClient.SendAsync(message, cancellationToken);
                HttpRequestHelper.EnsureSuccessStatusCode(response);

                var responseBody = await response.Content.ReadAsStringAsync();
                // A JSON null body deserializes to null, which `??` replaces with an empty list,
                // so callers never receive null from this method.
                return JsonConvert.DeserializeObject<List<GeneratePlanResult>>(responseBody, new JsonConverter[] { new GeometryBaseConverter() }) ?? new List<GeneratePlanResult>();
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch so that it is neither captured
                // nor written to the plugin as a failure.
                throw;
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("GetJobResults failed " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Multi-scope results fetch — issues three concurrent EvnoLio GETs
        /// (public, per-user, per-organization) and returns the three sets
        /// separately.
        ///
        /// Per-scope failures return an empty list for that scope rather than
        /// failing the whole request; cancellation still propagates.
        /// </summary>
        public async Task<MultiScopeGeneratePlanResults> GetJobResultsMultiScope(string jobId, IPluginConfiguration plugin,
            int limit, string organizationId, CancellationToken cancellationToken = default)
        {
            User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
            // The null check runs before any request starts. Each GetJobResults call below still
            // fetches the authenticated user again on its own.
            if (user == null)
            {
                throw new System.InvalidOperationException("Sign in to Zensavo to fetch generate-plan results.");
            }

            // Fire all three concurrently; the cancellationToken propagates into every GET.
            Task<List<GeneratePlanResult>> publicTask = GetJobResults(jobId, plugin, limit, null, "public", cancellationToken);
            // With an empty user Id, no request is sent. A completed empty-list task keeps all
            // three scopes awaitable in the same way.
            Task<List<GeneratePlanResult>> userTask = !string.IsNullOrEmpty(user.Id)
                ? GetJobResults(jobId, plugin, limit, user.Id, null, cancellationToken)
                : Task.FromResult(new List<GeneratePlanResult>());
            // The organization scope reuses the ownerId query parameter, filled with the
            // organization id.
            Task<List<GeneratePlanResult>> orgTask = !string.IsNullOrEmpty(organizationId)
                ? GetJobResults(jobId, plugin, limit, organizationId, null, cancellationToken)
                : Task.FromResult(new List<GeneratePlanResult>());

            // The tasks are already running and are awaited in order, so the total time is roughly
            // that of the slowest request. If the public scope is cancelled, its exception is
            // thrown before the user and org tasks are observed.
            var multi = new MultiScopeGeneratePlanResults();
            multi.Public = await AwaitScope(publicTask, "public", plugin);
            multi.User = await AwaitScope(userTask, "user", plugin);
            multi.Org = await AwaitScope(orgTask, "org", plugin);

            return multi;
        }

        // Per-scope catch swallows non-cancellation exceptions, returning an empty list for that
        // scope so one failing scope doesn't blank out the others. Cancellation is rethrown.
        private static async Task<List<GeneratePlanResult>> AwaitScope(Task<List<GeneratePlanResult>> task, string scopeName, IPluginConfiguration plugin)
        {
            try
            {
                // This parses as `(await task) ?? new List`, so a null result from a scope becomes
                // an empty list.
                return await task ?? new List<GeneratePlanResult>();
            }
            catch (System.OperationCanceledException)
            {
                // Rethrowing cancellation lets a caller's cancel abort the whole multi-scope fetch
                // instead of producing three empty lists.
                throw;
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug($"GetJobResultsMultiScope: '{scopeName}' scope fetch failed: {e.Message}");
                // GetJobResults has already captured and logged this exception before rethrowing
                // it, so a failed scope is reported twice, the second time with its scope name.
                return new List<GeneratePlanResult>();
            }
        }

        /// <summary>
        /// Get a single result by ID.
        /// </summary>
        public async Task<GeneratePlanResult> GetJobResult(string jobId, string resultId, IPluginConfiguration plugin, CancellationToken cancellationToken = default)
        {
            try
            {
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                // jobId and resultId are placed into the path without escaping.
                string url = "https://" + plugin.GetSetting("ApiBaseUrl") + $"/v1/jobs/{jobId}/results/{resultId}";

                var message = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
                var response = await httpClient.SendAsync(message, cancellationToken);
                HttpRequestHelper.EnsureSuccessStatusCode(response);

                var responseBody = await response.Content.ReadAsStringAsync();
                // Unlike GetJobResults, there is no `??` fallback here, so a JSON null reply
                // returns null to the caller.
                return JsonConvert.DeserializeObject<GeneratePlanResult>(responseBody, new JsonConverter[] { new GeometryBaseConverter() });
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("GetJobResult failed " + e.Message);
                throw;
            }
        }
    }
}
