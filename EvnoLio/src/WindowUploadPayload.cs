/*
 * Holds lists of windows grouped under string story id keys.
 */
using System.Collections.Generic;

namespace EvnoLio
{
    public class WindowUploadPayload
    {
        public Dictionary<string, List<Window>> WindowsByStoryId { get; set; }
    }
}
