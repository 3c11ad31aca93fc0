using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
	/// <summary>
	/// Request body of a generate-plan job (POST /v1/jobs).
	/// </summary>
	public class GeneratePlan
	{
		[JsonProperty("params")]
		public GeneratePlanParams Params { get; set; }

		[JsonProperty("orgId")]
		public string OrgId { get; set; }
	}

	public class GeneratePlanParams
	{
		[JsonProperty("bounds")]
		public Polygon Bounds { get; set; }

		[JsonProperty("adjacentSegments")]
		public AdjacentSegment[] AdjacentSegments { get; set; }

		[JsonProperty("minSegmentLength")]
		public double MinSegmentLength { get; set; }

		[JsonProperty("templateIds")]
		public string[] TemplateIds { get; set; }

		[JsonProperty("visibility")]
		public string Visibility { get; set; }
	}

	/// <summary>
	/// A side of the bounds and what lies beyond it: "entrance", "outer" or "simple".
	/// </summary>
	public class AdjacentSegment
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("lineSegment")]
		public LineSegment LineSegment { get; set; }

		public static AdjacentSegment Entrance(double[] from, double[] to) => new AdjacentSegment { Type = "entrance", LineSegment = new LineSegment(from, to) };

		public static AdjacentSegment Outer(double[] from, double[] to) => new AdjacentSegment { Type = "outer", LineSegment = new LineSegment(from, to) };

		public static AdjacentSegment Simple(double[] from, double[] to) => new AdjacentSegment { Type = "simple", LineSegment = new LineSegment(from, to) };
	}

	/// <summary>
	/// Status is one of <see cref="GeneratePlanJobStatus"/>; Progress runs from 0 to 1.
	/// </summary>
	public class GeneratePlanJob
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("progress")]
		public double Progress { get; set; }

		[JsonProperty("isTerminal")]
		public bool IsTerminal { get; set; }
	}

	public class GeneratePlanResult
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("planTemplate")]
		public PlanTemplate PlanTemplate { get; set; }

		/// <summary>
		/// Set on the client to the scope the result was fetched from.
		/// </summary>
		[JsonProperty("library")]
		public string Library { get; set; }

		[JsonProperty("bedroomCount")]
		public int BedroomCount { get; set; }

		[JsonProperty("bathroomCount")]
		public int BathroomCount { get; set; }

		[JsonProperty("scores")]
		public PlanScores Scores { get; set; }
	}

	public class PlanScores
	{
		[JsonProperty("combinedScore")]
		public PlanScoreValue CombinedScore { get; set; }

		[JsonProperty("adaptivityScore")]
		public PlanScoreValue AdaptivityScore { get; set; }

		[JsonProperty("daylightEfficiency")]
		public PlanScoreValue DaylightEfficiency { get; set; }

		[JsonProperty("spaceEfficiency")]
		public PlanScoreValue SpaceEfficiency { get; set; }

		[JsonProperty("co2Efficiency")]
		public PlanScoreValue Co2Efficiency { get; set; }
	}

	public class PlanScoreValue
	{
		[JsonProperty("planScore")]
		public double? PlanScore { get; set; }
	}

	/// <summary>
	/// Results of one job from the public, user and organisation libraries; built on the client.
	/// </summary>
	public class MultiScopeGeneratePlanResults
	{
		public List<GeneratePlanResult> Public { get; set; } = new List<GeneratePlanResult>();
		public List<GeneratePlanResult> User { get; set; } = new List<GeneratePlanResult>();
		public List<GeneratePlanResult> Org { get; set; } = new List<GeneratePlanResult>();
	}
}
