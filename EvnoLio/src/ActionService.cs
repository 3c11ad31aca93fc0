/*
 * Sends actions for a variant to the API and tracks their processing status. UploadAction
 * serializes the action, resolves the signed-in user and the action URL, and sends the JSON with a
 * PUT. It returns the id read from the response, or null when any step throws. GetActionStatus
 * reads one status for an id. WaitForAction repeats that call through PollUntilDone until a
 * terminal status arrives or ten minutes pass. Every request goes through the httpClient held by
 * the base class.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace EvnoLio
{
    public class ActionService : BaseZensavoService
    {
        public ActionService() : base() { }
        public ActionService(HttpClient httpClient) : base(httpClient) { }

        public async Task<string> UploadAction(string variantId, ZensavoAction action, IPluginConfiguration plugin)
        {
            // Stays null if any step below throws, so callers get null instead of an exception;
            // the failure is reported through Logging and plugin.WriteError.
            string actionId = null;
            try
            {
                // Members that are null are left out of the JSON because of the shared
                // IgnoreNullSettings.
                var actionJson = JsonConvert.SerializeObject(action, Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);
                User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                string actionUrl = await HttpRequestHelper.GetActionUrl(user,  variantId, plugin, httpClient);

                var requestMessage = HttpRequestHelper.CreateRequestMessageWebSocket(HttpMethod.Put, actionUrl, user.AccessToken, plugin);
                requestMessage.Content = new StringContent(actionJson, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                plugin.Debug("Finished " + action.Type);
                // A failed status is only reported, and the id lookup below still runs on that
                // same response.
                if (! HttpRequestHelper.IsSuccessStatusCode(response)) {
                    plugin.WriteError("Error Receive" + response?.ToString());
                }
                actionId = HttpRequestHelper.GetActionId(response);
            } catch (Exception ex) {
                Logging.CaptureException (ex);
                plugin.WriteError(action.Type + " failed " + ex.Message);
            }
            return actionId;
        }
        
        public async Task<string> GetActionStatus(string actionId, IPluginConfiguration plugin)
        {
            var user = await AuthHelper.GetAuthenticatedUserAsync(plugin)
                       ?? throw new InvalidOperationException("Not signed in");

            var url = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/process/" + actionId + "/status";

            var message    = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var response   = await httpClient.SendAsync(message, cts.Token);

                // A 404 means no such process and yields null instead of an error; RetryHandler
                // returns 404s on /process/ paths at once so that this check sees them.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;
                HttpRequestHelper.EnsureSuccessStatusCode(response);
                var responseBody = await response.Content.ReadAsStringAsync();
                // Only the processStatus field is read; if it is missing, the cast gives a null
                // string.
                var status       = Newtonsoft.Json.Linq.JObject.Parse(responseBody)["processStatus"];
                return (string)status;
            }
        }
        
        public async Task<string> WaitForAction(string actionId, IPluginConfiguration plugin,
            Action<string> onStatus = null)
        {
            // With a 1 s interval and a 10 min limit this makes at most about 600 status calls,
            // and fewer because each request also takes time; exceptions thrown by GetActionStatus
            // are not caught here.
            return await PollUntilDone(
                getStatus: () => GetActionStatus(actionId, plugin), 
                onStatus: onStatus,
                interval: TimeSpan.FromSeconds(1),
                timeout: TimeSpan.FromMinutes(10));
        }
        
        public static async Task<string> PollUntilDone(
            Func<Task<string>> getStatus,
            Action<string>     onStatus,
            TimeSpan           interval,
            TimeSpan           timeout)
        {
            var sw = Stopwatch.StartNew();
            // Starting from an empty string means any first status other than an empty one is
            // passed to onStatus, including a null from a 404.
            string lastStatus = "";
            // The time limit is checked only before each poll, so a slow status request can run
            // past it.
            while (sw.Elapsed < timeout)
            {
                var status = await getStatus();
                // A repeated status is not reported again; for example queued, queued, ready calls
                // onStatus with queued, then with ready, and returns ready.
                if (status == lastStatus)
                {
                    await Task.Delay(interval);
                    continue;
                }
                lastStatus = status;
                onStatus?.Invoke(status);

                // Only these three values end the wait; any other status, null included, keeps
                // polling.
                if (status == "ready" || status == "error" || status == "failed")
                    return status;

                await Task.Delay(interval);
            }
            
            return null; // Timeout
        }
    }
}
