/*
 * Builds a type-and-payload action from a data path and a variant value, with a parameterless
 * constructor for deserialization.
 */
using System;
using System.Collections.Generic;

namespace EvnoLio
{
    public class ZensavoAction
    {
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }
        [Newtonsoft.Json.JsonProperty("payload")]
        public Object Payload { get; set; }

        public ZensavoAction()
        {
        }
        public ZensavoAction(string dataPath, VariantData variantData)
        {
            // Both lookups are checked first, so an unmapped path throws with the path in its
            // message before anything is set.
            if (!Pipeline.DATA_PATH_TO_ACTION_MAPPING.ContainsKey(dataPath))
                throw new Exception("No Action mapped to dataPath "+ dataPath);
            if (!Pipeline.DATA_PATH_TO_PAYLOAD.ContainsKey(dataPath))
                throw new Exception("No Payload mapped to dataPath " + dataPath);

            Type = Pipeline.DATA_PATH_TO_ACTION_MAPPING[dataPath];
            // The payload is a one-entry dictionary keyed by the mapped payload name and holding
            // variantData.Value.
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add(Pipeline.DATA_PATH_TO_PAYLOAD[dataPath], variantData.Value);
            Payload = payload;
        }
    }
}
