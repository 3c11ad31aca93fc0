/*
 * Groups PlanBalcony lists by story id; with no JsonProperty, the key serialises as
 * BalconiesByStoryId.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class BalconyUploadPayload
    {
        public Dictionary<string, List<PlanBalcony>> BalconiesByStoryId { get; set; }
    }
}
