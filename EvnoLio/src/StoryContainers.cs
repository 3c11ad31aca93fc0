/*
 * Maps container groups from JSON and resolves the outer wall width for a story by finding the
 * container whose Id equals the story's PlanContainerId, falling back to a caller-supplied width.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace EvnoLio
{
    public class StoryContainer
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("outerWallWidth")]
        public double? OuterWallWidth { get; set; }
    }

    public class StoryContainers
    {
        [JsonProperty("groups")]
        public Dictionary<string, List<StoryContainer>> Groups { get; set; }

        /// <summary>
        /// returns the <see cref="StoryContainer"/>.outerWallWidth if exists, otherwise returns <paramref name="variantWidth"/>
        /// </summary>
        public static double OuterWallWidthFor(StoryContainers containers, Story story, double variantWidth)
        {
            if (containers?.Groups == null || story?.PlanContainerId == null) return variantWidth;
            // Null groups are skipped, and the search runs over all groups in dictionary order; if
            // two containers share an Id, the first one found wins.
            var selectedContainer = containers.Groups.Values.Where(g => g != null).SelectMany(g => g).FirstOrDefault(c => c?.Id == story.PlanContainerId);
            // Example: a match with width 0.3 gives 0.3; a match with a null width, or no match,
            // gives variantWidth.
            return selectedContainer?.OuterWallWidth ?? variantWidth;
        }
    }
}
