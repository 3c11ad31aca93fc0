/*
 * Pairs a name with a building id under the JSON keys name and buildingId.
 */
using Newtonsoft.Json;

namespace EvnoLio
{
    public class BuildingName {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("buildingId")]
        public string BuildingId { get; set; }
    }
}
