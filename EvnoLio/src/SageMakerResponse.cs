/*
 * Parsed result of CallSageMaker, holding the generated images as strings.
 */
using Newtonsoft.Json;

namespace EvnoLio
{
    public class SageMakerResponse
    {
        [JsonProperty("generated_images")]
        public string[] GeneratedImages { get; set; }
    }
}
