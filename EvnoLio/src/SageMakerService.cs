/*
 * Posts a SageMakerRequest to a caller-supplied URL and returns the parsed response. It first gets
 * the authenticated user for the plugin, then serializes the request. Next it builds a POST
 * through HttpRequestHelper carrying that user's access token and sends it with the inherited
 * httpClient. Finally it deserializes the reply body into a SageMakerResponse.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EvnoLio
{
    public class SageMakerService : BaseZensavoService
    {
        public SageMakerService() : base()
        {
        }

        public SageMakerService(HttpClient httpClient) : base(httpClient)
        {
        }


        public async Task<SageMakerResponse> CallSageMaker(SageMakerRequest sageMaker, string url, IPluginConfiguration plugin)
        {
            var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);

            var sageMakerJson = JsonConvert.SerializeObject(sageMaker, Formatting.Indented, HttpRequestHelper.IgnoreNullSettings);

            var request = HttpRequestHelper.CreateRequestMessage(HttpMethod.Post, url, user.AccessToken, plugin);
            request.Content = new StringContent(sageMakerJson, Encoding.UTF8, "application/json");

            var httpResponseMessage = await httpClient.SendAsync(request);
            // The body is read before the status check so that both the error path and the success
            // path can use it.
            var content = await httpResponseMessage.Content.ReadAsStringAsync();
            if (!HttpRequestHelper.IsSuccessStatusCode(httpResponseMessage))
            {
                // On a failed status the raw response body becomes the exception message.
                throw new Exception(content);
            }

            return JsonConvert.DeserializeObject<SageMakerResponse>(content);
        }
    }
}
