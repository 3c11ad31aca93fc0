/*
 * Request bodies for calls that change a variant, written by Newtonsoft.Json under the names in
 * their JsonProperty attributes. A RemoveStoryPlansPayload tagged removeStoryPlans goes through
 * its own SDK call. An upload wrapper whose action type has no special handling is sent as a
 * generic action, with its value as the payload.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
	public class RemoveStoryPlansPayload
	{
		[JsonProperty("storyPlans")]
		public List<string> StoryPlans { get; set; }
	}

	public class StoryHeight
	{
		[JsonProperty("storyIds")]
		public List<string> StoryIds { get; set; }

		[JsonProperty("height")]
		[JsonConverter(typeof(DoubleMetricConverter))]
		public double Height { get; set; }
	}

	public class StoryHeightPayLoad
	{
		[JsonProperty("storyIds")]
		public List<string> StoryIds { get; set; }

		/// <summary>
		/// Height passes through DoubleMetricConverter, while OuterWallWidth below is written as a
		/// plain double with no converter.
		/// </summary>
		[JsonProperty("height")]
		[JsonConverter(typeof(DoubleMetricConverter))]
		public double Height { get; set; }
	}

	public class StoryOuterWallWidthPayLoad
	{
		[JsonProperty("storyIds")]
		public List<string> StoryIds { get; set; }

		[JsonProperty("outerWallWidth")]
		public double OuterWallWidth { get; set; }
	}

	public class AssignProgramPayload
	{
		[JsonProperty("unitIds")]
		public List<string> UnitIds { get; set; }

		[JsonProperty("programId")]
		public string ProgramId { get; set; }
	}

	public class SetSpaceTypePayload
	{
		[JsonProperty("spaceIds")]
		public List<string> SpaceIds { get; set; }

		[JsonProperty("spaceTypeId")]
		public string SpaceTypeId { get; set; }
	}
}
