/*
 * JSON shapes of a plan template and the windows and balconies it carries, read and written with
 * Newtonsoft.Json. PlanTemplate keeps unknown fields in its extension data. Window and PlanBalcony
 * have no such catch-all, so only their listed fields survive a round trip.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace EvnoLio
{
	/// <summary>
	/// Fields the plug-in does not read are kept in Data, so a fetched template is uploaded whole.
	/// </summary>
	public class PlanTemplate
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("windows")]
		public List<Window> Windows { get; set; }

		[JsonProperty("balconies")]
		public List<PlanBalcony> Balconies { get; set; }

		[JsonExtensionData]
		public IDictionary<string, JToken> Data { get; set; }
	}

	public class PlanTemplateId
	{
		[JsonProperty("id")]
		public string Id { get; set; }
	}

	public class Window
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Type starts as "window", so a Window built in code is written with that tag even if it
		/// is never set. A value read from JSON replaces it.
		/// </summary>
		[JsonProperty("type")]
		public string Type { get; set; } = "window";

		[JsonProperty("definitionId")]
		public string DefinitionId { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		/// <summary>
		/// Location uses an array converter and Height and SillHeight a nullable one. Direction and
		/// Scale are written as they are.
		/// </summary>
		[JsonProperty("location")]
		[JsonConverter(typeof(DoubleMetricArrayConverter))]
		public double[] Location { get; set; }

		[JsonProperty("direction")]
		public double[] Direction { get; set; }

		[JsonProperty("scale")]
		public double Scale { get; set; }

		[JsonProperty("height")]
		[JsonConverter(typeof(DoubleNullableMetricConverter))]
		public double? Height { get; set; }

		[JsonProperty("sillHeight")]
		[JsonConverter(typeof(DoubleNullableMetricConverter))]
		public double? SillHeight { get; set; }
	}

	public class PlanBalcony
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("polygon")]
		public Polygon Polygon { get; set; }

		[JsonProperty("spaceTypeId")]
		public string SpaceTypeId { get; set; }

		[JsonProperty("programId")]
		public string ProgramId { get; set; }
	}
}
