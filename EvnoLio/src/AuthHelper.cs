/*
 * Keeps the signed-in session in static fields shared across the process: the access token, its
 * local expiry time, the fetched User and the pending SSO login state. InitiateSSOLogin builds the
 * login URL with a PKCE challenge, and LogInWithSSOCode trades the returned code for tokens, loads
 * the user and hands the refresh token to the plugin. GetAuthenticatedUserAsync returns the cached
 * user while its token is unexpired; otherwise it refreshes from the stored refresh token and
 * reloads the user. A failed refresh signs out, nulling both token and user.
 */
using Newtonsoft.Json;
using Sentry.Protocol;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace EvnoLio
{
    public static class AuthHelper
    {
        private static string accessToken;
        private static DateTime expiresAt;
        private static User user;
        private static SSOConnect ssoConnect;

        public static string UserId { get => user?.Id; }
        public static string SSOState { get => ssoConnect?.State; }
        public static string SSOCodeVerifier { get => ssoConnect?.CodeVerifier; }
        public static string LoggedInUser
        {
            get => user?.Email ?? "";
        }
        public static bool UserLoggedIn { get => user != null; }

        internal static string SSOCallBackUrl(IPluginConfiguration plugin)
        {
            // Encoded because InitiateSSOLogin puts it in the query as the redirect_uri value.
            return HttpUtility.UrlEncode($"https://{plugin.GetSetting("ApiBaseUrl")}/v1/auth/callback");
        }
        public static async Task<User> GetAuthenticatedUserAsync(IPluginConfiguration plugin)
        {
            bool accessTokenValid = accessToken != null && expiresAt != null
                && DateTime.Now.CompareTo(expiresAt) < 0;
            if (accessTokenValid && user != null)
            {
                Logging.SetSentryUserScope(user?.Email);
                return user;
            }

            // A failed refresh has already nulled accessToken and user, so the null user falls
            // through to the return below.
            await RefreshAccessTokenAsync(plugin);
            if (accessToken != null)
            {
                try
                {
                   // FetchUser builds a new User, so the plan features and superuser flag that
                   // SetFeatures put on the old one are not carried over.
                   user = await FetchUser(accessToken, plugin);
                } catch
                {
                    Logging.CaptureWarning("Failed fetching from Oauth2 endpoint");
                    return null;
                }
                AnalyticsHelper.Identify(user);
            }

            Logging.SetSentryUserScope(user?.Email);
            return user;
        }

        /// <summary>
        /// With expiresIn = 3600 the token counts as valid for 3300 seconds. An expiresIn below 300
        /// yields a time already past, so the next check refreshes again.
        /// </summary>
        private static void SaveAccessToken(string accessToken, int expiresIn)
        {
            AuthHelper.accessToken = accessToken;
            // Expire 5min (300s) early to avoid using false positives
            expiresAt = DateTime.Now.AddSeconds(expiresIn - 300);
        }

        public static bool HasUploadPlanObjectAccess()
        {
            if (user == null || user.PlanFeatures == null) return false;
            return user.PlanFeatures.Contains("uploadPlanObject") ? true : false;
        }

        public static bool CanAssumeSuperUser()
        {
            return user != null && user.IsSuperUser;
        }

        public static void SignoutUser(IPluginConfiguration plugin)
        {
            plugin.SignoutUser();
            // expiresAt and ssoConnect are kept, and the null token alone makes the next
            // GetAuthenticatedUserAsync refresh.
            accessToken = null;
            user = null;
        }

        private static async Task RefreshAccessTokenAsync(IPluginConfiguration plugin)
        {
            string refreshToken = plugin.GetRefreshToken();
            // With no stored refresh token nothing changes, not even an expired token.
            if (string.IsNullOrEmpty(refreshToken)) return;
            try
            {
                CognitoAccessToken token = await SyncHelper.RefreshAccessToken(refreshToken, plugin);
                SaveAccessToken(token.AccessToken, token.ExpiresIn);
            }
            catch (Exception e)
            {
                plugin.WriteError("Failed Refreshing Token " + e.ToString());
                Logging.CaptureException(e);
                // Any exception from the refresh ends the whole session, so callers then get no
                // user.
                SignoutUser(plugin);
            }
        }

        internal static void SetFeatures(ZensavoUser zensavoUser)
        {
            // Has no effect until a user is loaded, so it must follow login or
            // GetAuthenticatedUserAsync.
            if (user == null || zensavoUser == null) return;
            user.PlanFeatures = zensavoUser.Subscription?.Plan?.Features;
            user.IsSuperUser = zensavoUser.Role == "superuser";
        }

        private static string SHA256(string input)
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = Encoding.ASCII.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                // Base64 made URL-safe and unpadded: a 32-byte hash encodes to 44 characters
                // ending in '=', which are trimmed to 43.
                return Convert.ToBase64String(hash).Replace("+", "-").Replace("/", "_").Replace("=", "");
            }
        }

        public static string InitiateSSOLogin(IPluginConfiguration plugin)
        {
            // Each call replaces the earlier SSOConnect, so SSOState and SSOCodeVerifier only
            // expose the newest attempt. The URL carries the verifier's hash, never the verifier
            // itself.
            ssoConnect = new SSOConnect();
            return $"https://{plugin.GetSetting("AuthBaseUrl")}/login" +
                            $"?client_id={plugin.GetSetting("AuthClientId")}" +
                            $"&response_type=code" +
                            $"&scope=email+openid" +
                            $"&redirect_uri={SSOCallBackUrl(plugin)}" +
                            $"&code_challenge={SHA256(ssoConnect.CodeVerifier)}" +
                            $"&code_challenge_method=S256" +
                            $"&state={ssoConnect.State}";
        }

        private static async Task<User> FetchUser(string accessToken, IPluginConfiguration plugin)
        {
            Oauth2UserInfo oauth2User = await SyncHelper.GetOauth2UserInfo(accessToken, plugin);
            Logging.SetSentryUserScope(oauth2User.Email);

            return new User
            {
                AccessToken = accessToken,
                Id = oauth2User.Sub,
                Email = oauth2User.Email,
                CognitoUsername = oauth2User.Username,
            };
        }

        public static async Task LogInWithSSOCode(string pollResult, IPluginConfiguration plugin)
        {
            // Exceptions from the exchange or from FetchUser are not caught here and reach the
            // caller.
            CognitoAccessToken token = await SyncHelper.ExchangeSSOCode(pollResult, plugin);
            SaveAccessToken(token.AccessToken, token.ExpiresIn);
            user = await FetchUser(token.AccessToken, plugin);

            // To save refreshToken we need cognitoUsername (if ID Provider is not internal)
            plugin.SaveRefreshToken(token.RefreshToken, user.CognitoUsername ?? user.Id);
        }
    }
}
