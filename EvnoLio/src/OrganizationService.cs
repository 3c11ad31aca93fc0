using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvnoLio
{
    /// <summary>
    /// Organization API wrapper for user and organization data.
    /// </summary>
    public class OrganizationService : BaseZensavoService
    {
        /// <summary>
        /// Creates an organization service with the default HTTP client.
        /// </summary>
        public OrganizationService()
        {
        }

        /// <summary>
        /// Creates an organization service with a custom HTTP client.
        /// </summary>
        public OrganizationService(HttpClient httpClient) : base(httpClient)
        {
        }

        /// <summary>
        /// Retrieves the current Zensavo user and their memberships.
        /// </summary>
        public async Task<ZensavoUser> GetUser(IPluginConfiguration plugin, User user = null)
        {
            // The timing covers the auth lookup as well as the request. It is logged in finally,
            // so it is reported on failure too.
            System.Diagnostics.Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // A caller that already holds the user can pass it in to skip another auth lookup.
                if (user == null)
                    user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

                // Memberships and extensions are expanded in this one request rather than fetched
                // separately.
                HttpRequestMessage requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user.Id + "?expand=memberships,extensions", user.AccessToken, plugin);
                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                HttpRequestHelper.EnsureSuccessStatusCode(response);

                string responseBody = await response.Content.ReadAsStringAsync();
                ZensavoUser zensavoUser = Newtonsoft.Json.JsonConvert.DeserializeObject<ZensavoUser>(responseBody);

                return zensavoUser;
            }
            catch (System.Exception e)
            {
                Logging.CaptureException(e);
                // The exception is swallowed here. Execution falls through to return null, so
                // callers must handle a null ZensavoUser.
                plugin.WriteError("Failed Loading Memberships " + e.ToString());
            }
            finally
            {
                stopwatch.Stop();
                plugin.Debug($"GetMemberships finished in {stopwatch.ElapsedMilliseconds}ms");
            }

            return null;
        }

        /// <summary>
        /// Retrieves the organizations visible to the current user.
        /// </summary>
        public async Task<List<Organization>> GetOrganizations(IPluginConfiguration plugin, ZensavoUser zensavoUser = null)
        {
            // GetUser returns null on failure, so zensavoUser can still be null when it reaches
            // SetFeatures.
            if (zensavoUser == null)
                zensavoUser = await GetUser(plugin);

            // Features are applied from the user on every call, before the organization list is
            // requested.
            AuthHelper.SetFeatures(zensavoUser);

            // The authenticated user is fetched again here for the Id and token, even when
            // zensavoUser was supplied.
            User user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

            HttpRequestMessage requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, "https://" + plugin.GetSetting("ApiBaseUrl") + "/v1/users/" + user.Id + "/orgs", user.AccessToken, plugin);
            HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
            HttpRequestHelper.EnsureSuccessStatusCode(response);

            string responseBody = await response.Content.ReadAsStringAsync();
            // A body of JSON null gives a null list, and the OrderBy below would then throw.
            List<Organization> organizations = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Organization>>(responseBody);
            // Results are sorted by Name with the default string comparer, so the order is
            // culture-sensitive.
            return organizations.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Resolves the ID for an organization by name.
        /// </summary>
        public async Task<string> GetOrganizationId(string organizationName, IPluginConfiguration plugin)
        {
            // Each lookup fetches the user and organization list from the server again. Nothing is
            // cached.
            List<Organization> organizations = await GetOrganizations(plugin);
            // Matching ignores case via ToLower and returns the first match when names repeat. A
            // null organizationName, or an organization with a null Name, throws.
            Organization organization = organizations.Find(o => o.Name.ToLower() == organizationName.ToLower());
            if (organization != null)
            {
                return organization.Id;
            }

            // An unknown name throws instead of returning null, so callers never receive an empty
            // Id from this method.
            throw new System.Exception($"Organization {organizationName} not found");
        }
    }
}
