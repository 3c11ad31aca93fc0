/*
 * JSON payload that names a variant and a client instance, with the action field defaulting to
 * "process".
 */
using Newtonsoft.Json;

namespace EvnoLio
{
    public class ProcessAction
    {
        [JsonProperty("variantId")]
        public string VariantId;

        [JsonProperty("clientInstanceId")]
        public string ClientInstanceId;

        [JsonProperty("action")]
        public string Action = "process";
    }
}
