/*
 * Newtonsoft.Json classes for the summary statistics of a variant and for a default wall width
 * stored under value.site.default. Totals and the per-building and per-program area dictionaries
 * pass through square-meter converters, while ratios, compactness and counts are plain numbers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class VariantStats
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("gfaByBuilding")]
        [JsonConverter(typeof(DoubleSquareMeterStringDictionary))]
        public Dictionary<string, double> GfaByBuilding { get; set; }

        [JsonProperty("niaByBuilding")]
        [JsonConverter(typeof(DoubleSquareMeterStringDictionary))]
        public Dictionary<string, double> NiaByBuilding { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore leaves a null dictionary out of the output and skips a JSON
        /// null on read. Unlike the area dictionaries, these ratios are not converted.
        /// </summary>
        [JsonProperty("niaEnclosureRatioByBuilding", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, double> NiaEnclosureRatioByBuilding { get; set; }

        [JsonProperty("customPropertiesByProgram")]
        public Dictionary<string, Dictionary<string, int>> CustomProperties { get; set; }

        [JsonProperty("gfaByProgram")]
        [JsonConverter(typeof(DoubleSquareMeterStringDictionary))]
        public Dictionary<string, double> GfaByProgram { get; set; }

        [JsonProperty("totalGfa")]
        [JsonConverter(typeof(DoubleSquareMeterConverter))]
        public double TotalGfa { get; set; }

        [JsonProperty("totalNia")]
        [JsonConverter(typeof(DoubleSquareMeterConverter))]
        public double TotalNia { get; set; }

        [JsonProperty("totalGia")]
        [JsonConverter(typeof(DoubleSquareMeterConverter))]
        public double TotalGia { get; set; }

        /// <summary>
        /// Plain doubles with no converter, like AverageCompactness below.
        /// </summary>
        [JsonProperty("averageNiaEnclosureRatio")]
        public double AverageNiaEnclosureRatio { get; set; }

        [JsonProperty("averageCompactness")]
        public double AverageCompactness { get; set; }

        [JsonProperty("siteArea")]
        [JsonConverter(typeof(DoubleSquareMeterConverter))]
        public double SiteArea { get; set; }

        [JsonProperty("buildingCount")]
        public int BuildingCount { get; set; }
    }

    public class WallDefaultWidth
    {
        /// <summary>
        /// Reads JSON shaped as {"value":{"site":{"default":n}}}; Site.Default is a plain double
        /// with no metric converter.
        /// </summary>
        [JsonProperty("value")]
        public Value Value { get; set; }
    }

    public class Value
    {
        [JsonProperty("site")]
        public Site Site { get; set; }
    }

    public class Site
    {
        [JsonProperty("default")]
        public double Default { get; set; }
    }
}
