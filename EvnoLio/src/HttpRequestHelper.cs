/*
 * Builds API requests and inspects their responses. CreateRequestMessage validates every URL
 * through UrlSecurity and adds the superuser query parameter and the bearer token only when the
 * host is the plugin's own API. It also sets the user agent and gzip headers.
 * CreateRequestMessageWebSocket and GetActionUrl add the client instance id header on top of that.
 * The status helpers store a failed response's trace id as a logging tag, and GetActionUrl asks
 * for a variant's action upload URL and validates the URL it gets back before returning it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using static System.Net.Http.HttpMethod;

namespace EvnoLio
{
    public static class HttpRequestHelper
    {
        public class ActionUrl
        {
            [JsonProperty("actionUploadUrl")]
            public string ActionUploadUrl { get; set; }
        }
        private static readonly string superUserRole = "assumeRole=superuser";
        private static readonly string superUserQuestionMark = $"?{superUserRole}";
        private static readonly string superUserAnd = $"&{superUserRole}";
        public static readonly string ProjectExclude = "?exclude=spaceTypes,programs,customProperties,complianceRules";
        /// <summary>
        /// Null properties are omitted from JSON written with these settings instead of appearing
        /// as null.
        /// </summary>
        public static readonly JsonSerializerSettings IgnoreNullSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };
        public static HttpRequestMessage CreateRequestMessage(HttpMethod method, string url, string userAccessToken, IPluginConfiguration plugin)
        {
            // Throws before anything is built when the URL is rejected; the returned Uri drives
            // the host check.
            Uri uri = UrlSecurity.ValidateZensavoUrlOrThrow(url, "API request");
            bool isOwnApiHost = UrlSecurity.IsOwnApiHost(uri, plugin);

            if (isOwnApiHost && plugin.AssumeSuperUser())
            {
                // The separator depends on whether a query already exists, e.g.
                // "/projects?exclude=x" becomes "/projects?exclude=x&assumeRole=superuser".
                if (url.Contains("?")) url += superUserAnd;
                else url += superUserQuestionMark;
            }

            HttpRequestMessage request = new HttpRequestMessage(method, url);
            // Other hosts that pass validation receive the request without the user's token.
            if (userAccessToken != null && isOwnApiHost)
                request.Headers.Add("Authorization", "Bearer " + userAccessToken);
            
            ProductInfoHeaderValue header = new ProductInfoHeaderValue(plugin.UserAgentName(), plugin.UserAgentVersion() );
            request.Headers.UserAgent.Add(header);
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

            return request;
        }

        public static HttpRequestMessage CreateRequestMessageWebSocket(HttpMethod method, string url, string userAccessToken, IPluginConfiguration plugin)
        {
            HttpRequestMessage request = CreateRequestMessage(method, url, userAccessToken, plugin);
            request.Headers.Add("x-amz-meta-client-instance-id", WebSocketHelper.ClientInstanceId);
            return request;
        }

        public static bool IsSuccessStatusCode(HttpResponseMessage response)
        {
            // Runs before the status is returned, so the tag always matches this response and is
            // cleared on success.
            SetAmazonTraceId(response);
            return response.IsSuccessStatusCode;
        }
        public static void EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            // Unlike IsSuccessStatusCode, a success leaves the tag untouched, so an earlier
            // failure's trace id remains.
            if (response.IsSuccessStatusCode) return;
            SetAmazonTraceId(response);
            response.EnsureSuccessStatusCode();
        }

        public static string GetActionId(HttpResponseMessage response)
        {
            // The first value wins when the header repeats; the result is null when the header is
            // absent.
            if (response.Headers.Contains("x-zensavo-action-id"))
                return response.Headers.GetValues("x-zensavo-action-id").First();
            return null;
        }

        private static void SetAmazonTraceId(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                Logging.SetSentryTag("x-amzn-trace-id", "");
                return;
            }
            else
            {
                try
                {
                    // We get null exceptions here when 403 / response isnt valid (like access denied)
                    if (response.Headers.TryGetValues("x-amzn-trace-id", out var traceIdValues))
                    {
                        // For example, "Root=1-abc" is tagged as "1-abc". Exceptions here are
                        // swallowed, so tagging never throws into the caller.
                        Logging.SetSentryTag("x-amzn-trace-id", traceIdValues.FirstOrDefault().Replace("Root=", ""));
                    }
                }
                catch (Exception) { }
            }
        }

        public static async Task<string> GetActionUrl(User user, string variantId, IPluginConfiguration plugin, HttpClient httpClient)
        {
            string url = $"https://{plugin.GetSetting("ApiBaseUrl")}/v1/variants/{variantId}" +
                $"/action_upload_url?clientInstanceId={WebSocketHelper.ClientInstanceId}";


            HttpRequestMessage requestMessage = CreateRequestMessage(Get, url, user.AccessToken, plugin);

            requestMessage.Headers.Add("x-amz-meta-client-instance-id", WebSocketHelper.ClientInstanceId);

            HttpResponseMessage response = await httpClient.SendAsync(requestMessage);

            if (!IsSuccessStatusCode(response))
            {
                plugin.WriteError("Failed getting ActionUrl " + response?.ToString());
                // The log gets the whole response text, while the exception carries only the
                // status code.
                throw new Exception("Failed getting ActionUploadUrl StatusCode:" + response.StatusCode.ToString());
            }
            string responseBody = await response.Content.ReadAsStringAsync();
            ActionUrl actionUrl = JsonConvert.DeserializeObject<ActionUrl>(responseBody);

            // Callers only ever receive an upload URL that passed the same validation as request
            // URLs.
            UrlSecurity.ValidateZensavoUrlOrThrow(actionUrl?.ActionUploadUrl, "action upload");

            return actionUrl.ActionUploadUrl;
        }
    }
}
