/*
 * Request body for CallSageMaker, serialized to JSON under the snake_case keys given by each
 * JsonProperty attribute, carrying the prompt, image, mask and generation settings.
 */
using Newtonsoft.Json;

namespace EvnoLio
{
    public class SageMakerRequest
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }
        [JsonProperty("mask_image")]
        public string MaskImage { get; set; }
        [JsonProperty("num_inference_steps")]
        public int NumInferenceSteps { get; set; }
        [JsonProperty("guidance_scale")]
        public double GuidanceScale { get; set; }
        [JsonProperty("num_results_per_prompt")]
        public int NumResultsPerPrompt { get; set; }
    }
}
