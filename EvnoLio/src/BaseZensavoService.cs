/*
 * Gives each service one HttpClient and a shared authenticated GET helper. The client comes either
 * from HttpClientFactory or from the caller. FetchZensavoUrlBodyAsync signs the request with the
 * current user's access token and returns the body text, or null when no user is signed in.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvnoLio
{
    public abstract class BaseZensavoService
    {
        /// <summary>
        /// Set once in a constructor and used by every request the subclasses send.
        /// </summary>
        protected readonly HttpClient httpClient;
        
        protected BaseZensavoService()
        {
            
            httpClient = HttpClientFactory.GetClient();
        }
        
        protected BaseZensavoService(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }
        
        /// <summary>
        /// Base helper for fetching Lansavio URLs. We control this type of url so
        /// we know they should always be good and any failures are meaningful 
        /// enough for us to capture.
        /// </summary>
        protected async Task<string> FetchZensavoUrlBodyAsync(
            string        url,
            IPluginConfiguration plugin,
            TimeSpan?     timeout = null)
        {
            var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
            if (user == null)
            {
                plugin.Debug("Not fetching from url " + url + " — user was null");
                return null;
            }
            
            var requestMessage = HttpRequestHelper.CreateRequestMessage(HttpMethod.Get, url, user.AccessToken, plugin);
            
            HttpResponseMessage response;
            // With a timeout, the status check and the body read happen inside the using block, so
            // the token source is disposed only after both have finished.
            if (timeout.HasValue)
            {
                using (var cts = new System.Threading.CancellationTokenSource(timeout.Value))
                {
                    response = await httpClient.SendAsync(requestMessage, cts.Token);
                    HttpRequestHelper.EnsureSuccessStatusCode(response);
                    return await response.Content.ReadAsStringAsync();
                }
            }
            else
            {
                response = await httpClient.SendAsync(requestMessage);
            }
            
            // Reached only when no timeout is given; the status check runs before the body is
            // read.
            HttpRequestHelper.EnsureSuccessStatusCode(response);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
