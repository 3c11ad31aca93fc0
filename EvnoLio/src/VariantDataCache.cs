using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EvnoLio.Geometry;

namespace EvnoLio
{
    /// <summary>
    /// Process-wide cache of VariantData keyed by full fetch URL. It holds at most one entry per
    /// URL path prefix.
    /// </summary>
    public class VariantDataCache
    {
        private static readonly ConcurrentDictionary<string, VariantData> _cache = new ConcurrentDictionary<string, VariantData>();

        public static VariantData GetData(string url)
        {
            // Returns null for a missing URL, also when another thread removes it meanwhile.
            if (_cache.TryGetValue(url, out var data))
                return data;
            else
                return null;
        }
        public static void AddData(string url, VariantData variantData, IPluginLogger plugin)
        {
            // Remove cached entries whose URL starts with the same path (the part before "?")
            // before adding the new one.
            var urlParts = url.Split('?');
            var urlPart = urlParts[0];

            // The match is a raw string prefix, not a path-segment match. "…/a" also removes
            // "…/ab?x".
            var sameFamilyKeys = _cache.Keys.Where(u => u.StartsWith(urlPart));
            // Entries are removed before the add, so the new URL itself, if it is already cached,
            // is replaced and not kept.
            foreach (var k in sameFamilyKeys)
            {
                var removed = _cache.TryRemove(k, out _);
                if (!removed) plugin.WriteError("VariantDataCache remove failed");
            }
            // TryAdd fails only if another thread added the same URL between the removal and this
            // line.
            var added = _cache.TryAdd(url, variantData);
            if (!added) plugin.WriteError("VariantDataCache add failed");
        }

        public static void ClearCache()
        {
            _cache.Clear();
        }
    }
}
