/*
 * JSON shape of a system status document, holding the service version and environment plus feature
 * flags, here only whether the new user pool is used.
 */
using System;
using Newtonsoft.Json;

namespace EvnoLio
{
    public class SystemService
    {
        [JsonProperty("service")]
        public Service Service { get; set; }

        [JsonProperty("featureFlags")]
        public FeatureFlags FeatureFlags { get; set; }
    }

    public class Service
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("environment")]
        public string Environment { get; set; }
    }

    public class FeatureFlags
    {
        [JsonProperty("useNewUserPool")]
        public bool UseNewUserPool { get; set; }
    }
}
