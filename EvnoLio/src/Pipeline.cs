/*
 * Names the data paths a variant reads and writes. It also holds lookup tables that tie each path
 * to a data type, a layer name, an update action and a payload key. Input paths keep the inputs/
 * prefix in every table except the layer mapping, which is keyed by the bare name that
 * FilterInputOutputPath returns.
 */
using System.Collections.Generic;

namespace EvnoLio
{
    public static class Pipeline
    {
        public static readonly string[] VARIANT_DATA_INPUT_PATHS = {
            "inputs/building_mass",
            "inputs/context",
            "inputs/groups",
            "inputs/site_boundary"
        };
        
        public static readonly string[] VARIANT_DATA_OUTPUT_PATHS = {
            "outputs/units",
            "outputs/buildings",
            "outputs/variant_stats",
            "outputs/stories",
            "outputs/walls",
            "outputs/wall_segments",
            "outputs/window_instances",
            "outputs/balconies"
        };
        
        /// <summary>
        /// Only input paths have a type here, so output paths get null from FindTypeForDataPath.
        /// </summary>
        public static readonly Dictionary<string, string> DATA_PATH_TYPE = new Dictionary<string, string>
        {
            {"inputs/building_mass","array<mesh>"},
            {"inputs/context","context"},
            {"inputs/groups","array<input_group>"},
            {"inputs/site_boundary","site_boundary"},
            
        };
        
        
        /// <summary>
        /// Keys carry no inputs/ or outputs/ prefix; for example, outputs/walls becomes walls and
        /// maps to building interior block/structure.
        /// </summary>
        public static readonly Dictionary<string, string> DATA_LAYER_PATH_MAPPING = new Dictionary<string, string>
        {
            {"groups", "building interior block"},
            {"building_mass", "building mass"},
            {"context","custom geometry"},
            {"site_boundary","site boundary"},
            { "variant_stats", "building mass/data" },
            {"walls","building interior block/structure"},
            {"wall_segments","building interior block/wall segments"},
            { "window_instances", "building interior block/windows" },
            { "balconies", "building interior block/balconies" }
        };
        
        /// <summary>
        /// Each input path maps to the action type used to update it, and the table below gives the
        /// payload key for the same path.
        /// </summary>
        public static readonly Dictionary<string, string> DATA_PATH_TO_ACTION_MAPPING = new Dictionary<string, string>
        {
            {"inputs/building_mass","updateBuildingMass"},
            {"inputs/context","updateContext"},
            {"inputs/groups","updateInputGroups"},
            {"inputs/site_boundary","updateSiteBoundary"}
        };
        
        public static readonly Dictionary<string, string> DATA_PATH_TO_PAYLOAD = new Dictionary<string, string>
        {
            {"inputs/building_mass","buildingMass"},
            {"inputs/context","context"},
            {"inputs/groups","groups"},
            {"inputs/site_boundary","siteBoundary"}
        };
        
        public static string FindTypeForDataPath(string dataPath)
        {
            // An unknown path or an output path gives null instead of throwing; a null path throws
            // from ContainsKey.
            if (DATA_PATH_TYPE.ContainsKey(dataPath))
            {
                return DATA_PATH_TYPE[dataPath];
            }
            return null;
        }
        
        public static string FilterInputOutputPath(string dataPath)
        {
            // Only one leading prefix is removed, so inputs/context becomes context, while a path
            // with neither prefix comes back unchanged.
            if (dataPath.StartsWith("inputs/"))
                dataPath = dataPath.Substring("inputs/".Length);
            else if (dataPath.StartsWith("outputs/"))
                dataPath = dataPath.Substring("outputs/".Length);
            return dataPath;
        }
    }
}
