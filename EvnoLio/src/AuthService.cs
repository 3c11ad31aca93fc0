/*
 * Carries out the browser sign-in handshake and the token calls against the auth host and the API
 * host. PollSSO asks the API for the code tied to AuthHelper.SSOState. ExchangeSSOCode trades that
 * code and AuthHelper.SSOCodeVerifier for tokens, and RefreshAccessToken renews tokens from a
 * refresh token. GetOauth2UserInfo reads the user's profile with an access token. The state and
 * the verifier are shared static values on AuthHelper, so they have to be set before polling and
 * exchanging.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace EvnoLio
{
    public class AuthService : BaseZensavoService
    {
        public AuthService() : base() { }
        public AuthService(HttpClient httpClient) : base(httpClient) { }

        /// <summary>
        /// return SSO code if polled, null if not ready
        /// </summary>
        public async Task<string> PollSSO(IPluginConfiguration plugin)
        {
            // Without a state there is nothing to poll for, so the problem is logged and an empty
            // string is returned, the same value a failed request gives.
            if (AuthHelper.SSOState == null)
            {
                plugin.Debug("SSO state is null");
                Logging.CaptureError("SSO state is null");
                return "";
            }

            var requestUri = "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/auth/code?state=" + AuthHelper.SSOState;

            // No access token is passed, because no user is signed in yet at this stage.
            var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, requestUri, null, plugin);

            HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
           
            var responseBody = await response.Content.ReadAsStringAsync();
            // Any non-success answer is logged and returns an empty string; a success body that
            // parses to null, or that has no code, gives null.
            if (!HttpRequestHelper.IsSuccessStatusCode(response))
            {
                Logging.CaptureError($"Error Polling SSO {response.StatusCode} {responseBody}");
                return "";
            }

            var codeObject = JsonConvert.DeserializeObject<SSOCode>(responseBody);
            return codeObject?.Code;
        }

        internal async Task<CognitoAccessToken> ExchangeSSOCode(string code, IPluginConfiguration plugin)
        {
            string url = "https://" + plugin.GetSetting("AuthBaseUrl") + "/oauth2/token";
            // The code_verifier comes from the shared AuthHelper state set when sign-in began;
            // under the PKCE authorization-code flow it has to match the challenge sent at that
            // point.
            var content = "client_id=" + plugin.GetSetting("AuthClientId") + "&code=" + code + "&grant_type=authorization_code&code_verifier=" +
                          AuthHelper.SSOCodeVerifier + "&redirect_uri=" + AuthHelper.SSOCallBackUrl(plugin);

            // Cognito can return invalid_grant on the first immediately-after-redirect attempt due to
            // cross-service token propagation (Cognito's hosted-UI token endpoint not yet ready even
            // though WorkOS already answered). One retry after ~1 s gives Cognito time to catch up.
            const int MaxAttempts = 2;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // A new request message is built on each attempt, because a request message that
                // was already sent cannot be sent again.
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    requestMessage.Content = new StringContent(content, System.Text.Encoding.UTF8,
                        "application/x-www-form-urlencoded");
                    using (HttpResponseMessage response = await httpClient.SendAsync(requestMessage))
                    {
                        var responseBody = await response.Content.ReadAsStringAsync();
                        if (HttpRequestHelper.IsSuccessStatusCode(response))
                        {
                            return JsonConvert.DeserializeObject<CognitoAccessToken>(responseBody);
                        }

                        // Only the first attempt may retry, and only when the body mentions
                        // invalid_grant. For example, invalid_grant followed by success returns
                        // the token after about 1 s, while any other error throws at once.
                        if (attempt == 0 && responseBody.Contains("invalid_grant"))
                        {
                            Logging.CaptureWarning("Got invalid_grant on first attempt, retrying after delay");
                            await Task.Delay(1000);
                            continue;
                        }
                        
                        Logging.CaptureError($"Error exchanging SSO code {response.StatusCode} {responseBody}");
                        throw new System.ApplicationException("Error exchanging SSO code " + response.StatusCode);
                    }
                }
            }

            throw new System.ApplicationException("Error exchanging SSO code after retries");
        }

        internal async Task<CognitoAccessToken> RefreshAccessToken(string refreshToken, IPluginConfiguration plugin)
        {
            string url = "https://" + plugin.GetSetting("AuthBaseUrl") + "/oauth2/token";
            // Only the refresh token is escaped; the client id is inserted as it is.
            var content = "client_id=" + plugin.GetSetting("AuthClientId") +
                          "&grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);

            // The 30 s token cancels the send if the token endpoint hangs; this shows up as an
            // OperationCanceledException, not as a status code.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                requestMessage.Content = new StringContent(content, System.Text.Encoding.UTF8,
                    "application/x-www-form-urlencoded");
                using (HttpResponseMessage response = await httpClient.SendAsync(requestMessage, cts.Token))
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    if (HttpRequestHelper.IsSuccessStatusCode(response))
                    {
                        var token = JsonConvert.DeserializeObject<CognitoAccessToken>(responseBody);
                        // A success body without an access token is treated as a failure, so this
                        // method returns only tokens that have one.
                        if (token?.AccessToken == null)
                            throw new System.ApplicationException("Refresh token response missing access_token");
                        return token;
                    }

                    Logging.CaptureError($"Error refreshing token {response.StatusCode} {responseBody}");
                    throw new System.ApplicationException("Error refreshing token " + response.StatusCode);
                } 
            } 
           
        }
        
        internal async Task<Oauth2UserInfo> GetOauth2UserInfo(string accessToken, IPluginConfiguration plugin)
        {
            var url = "https://" + plugin.GetSetting("AuthBaseUrl") + "/oauth2/userInfo";
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            // Can't use auth header, because we need to use the access token, not the id token
            requestMessage.Headers.Add("Authorization", "Bearer " + accessToken);

            HttpResponseMessage response = await httpClient.SendAsync(requestMessage);

            var responseBody = await response.Content.ReadAsStringAsync();
            // Failures are written only to the plugin debug output, not to Logging, before the
            // exception is thrown.
            if (!HttpRequestHelper.IsSuccessStatusCode(response))
            {
                plugin.Debug($"Error getting user info {response.StatusCode} {responseBody}");
                throw new System.ApplicationException("Error getting user info " + response.StatusCode);
            }

            return JsonConvert.DeserializeObject<Oauth2UserInfo>(responseBody);
        }
    }
}
