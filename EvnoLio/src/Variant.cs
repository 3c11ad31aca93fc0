/*
 * Newtonsoft.Json data classes for the buildings, stories, units, walls, balconies, spaces and
 * manifest data of a variant, together with value-equality rules and id parsing. Stories, units
 * and walls derive a building id and a story number from hyphen-separated ids. The text before the
 * first hyphen is the building id. The story number comes from the following part, passed through
 * VariantDataHelper.StripLetters and then parsed as an integer. VariantData.Equals defines when
 * two data entries match, and CompareVariantData uses it to list the keys whose entries differ
 * between two indexed sets of data.
 */
using System;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace EvnoLio
{
	public class Variant
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("projectId")]
		public string ProjectId { get; set; }
		[JsonProperty("archived")]
		public bool? Archived { get; set; }

		/// <summary>
		/// Only Id and Name count; ProjectId and Archived are ignored, and GetHashCode combines the
		/// same two values, so equal variants hash alike.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is Variant)) return false;
			var left = (Variant)obj;
			return left.Id == Id && left.Name == Name;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Id, Name);
		}
	}

	public class InputGroup
	{
		/// <summary>
		/// Newtonsoft serializes this private getter because of JsonProperty, so output always has
		/// "input_group"; having no setter, it ignores "type" when reading.
		/// </summary>
		[JsonProperty("type")]
		private string Type => "input_group";

		[JsonProperty("id")]
		public string Id { get; set; }

		// Location object represents the x, y and z coordinates of the input_group
		// Optional
		[JsonProperty("location")]
		[JsonConverter(typeof(DoubleMetricArrayConverter))]
		public double[] Location { get; set; }

		// Default object is somewhat equivalent to 1.0, 0.0, 0.0
		// Direction object represents the straightwards direction the whole group is oriented, and as such applied to every object contained within
		// Optional
		[JsonProperty("direction")]
		public double[] Direction { get; set; } = { 1.0, 0.0, 0.0 };

		[JsonProperty("stairwellAttractors")]
		public double[][] StairwellAttractors { get; set; }

		/// <summary>
		/// Equality compares only the three Location and Direction components; Id is ignored, and
		/// so is it by GetHashCode.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is InputGroup)) return false;
			var left = (InputGroup)obj;
			// A null Location on either side makes the groups unequal, even when a group is
			// compared with itself.
			if ((Location == null) || (left.Location) == null) return false;
			// Both Location arrays need at least three entries, as do both Direction arrays when
			// neither is null. Exactly one null Direction makes the groups unequal.
			return left.Location[0] == Location[0] && left.Location[1] == Location[1] && left.Location[2] == Location[2] &&
				((Direction == null && left.Direction == null) || (Direction != null && left.Direction != null &&
				left.Direction[0] == Direction[0] && left.Direction[1] == Direction[1] && left.Direction[2] == Direction[2]));
		}

		public override int GetHashCode()
		{
			// Groups missing Location or Direction all share the hash -1.
			if (Location == null || Direction == null) return -1;
			// The hash uses the same six components that Equals compares, so equal groups hash
			// alike.
			return HashCode.Combine(Location[0], Location[1], Location[2], Direction[0], Direction[1], Direction[2]);
		}
	}

	public class Building
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("mesh")]
		public GeometryBase Mesh { get; set; }

		[JsonProperty("inputGroupId")]
		public string InputGroupId { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("anchorPoint")]
		[JsonConverter(typeof(DoubleMetricArrayConverter))]
		public double[] AnchorPoint { get; set; }
	}

	public class Foundation
	{
		[JsonProperty("buildingId")]
		public string BuildingId { get; set; }

		[JsonProperty("meshes")]
		public List<GeometryBase> Meshes { get; set; }
	}

	public class Floor
	{
		[JsonProperty("level")]
		public string Level { get; set; }

		[JsonProperty("buildingId")]
		public string BuildingId { get; set; }

		[JsonProperty("mesh")]
		public Mesh Mesh { get; set; }
	}

	public class Story
	{
		[JsonProperty("polygon")]
		public GeometryBase Polygon { get; set; }

		[JsonProperty("exteriorPolygon")]
		public GeometryBase ExteriorPolygon { get; set; }

		[JsonProperty("interiorPolygon")]
		public GeometryBase InteriorPolygon { get; set; }

		[JsonProperty("exteriorMesh")]
		public GeometryBase ExteriorMesh { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("height")]
		[JsonConverter(typeof(DoubleMetricConverter))]
		public double Height { get; set; }

		[JsonProperty("outerWallsPolygon")]
		public GeometryBase OuterWallsPolygon { get; set; }

		[JsonProperty("planTemplateId")]
		public string PlanTemplateId { get; set; }

		[JsonProperty("planContainerId")]
		public string PlanContainerId { get; set; }

		[JsonProperty("globalTransform")]
		public double[] GlobalTransform { get; set; }

		[JsonProperty("wallGuides")]
		public WallGuides WallGuides { get; set; }

		public string BuildingId
		{
			get
			{
				// Example: Id "b1-3" gives "b1". An Id without a hyphen makes IndexOf return -1,
				// and Substring then throws ArgumentOutOfRangeException.
				if (Id != null) return Id.Substring(0, Id.IndexOf("-"));
				return null;
			}
		}

	}

	public class Unit
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("polygon")]
		public GeometryBase Polygon { get; set; }

		[JsonProperty("boundsPolygon")]
		public GeometryBase BoundsPolygon { get; set; }

		[JsonProperty("giaBoundary")]
		public GeometryBase GiaBoundary { get; set; }

		[JsonProperty("tagIds")]
		public List<string> TagIds { get; set; }

		[JsonProperty("programId")]
		public string ProgramID { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		[JsonProperty("labelPosition")]
		[JsonConverter(typeof(DoubleMetricArrayConverter))]
		public double[] LabelPosition { get; set; }

		[JsonProperty("wallGuides")]
		public WallGuides WallGuides { get; set; }

		/// <summary>
		/// JsonIgnore keeps this derived number out of the JSON.
		/// </summary>
		[JsonIgnore]
		public int Story
		{
			get
			{
				if (StoryId != null)
				{
					// Example: "b1-3" becomes "3", goes through StripLetters and parses to 3. With
					// no hyphen, IndexOf gives -1 and the +1 makes it 0, so the whole id is
					// parsed. A null StoryId gives int.MaxValue, which orders after every parsed
					// story.
					return int.Parse(VariantDataHelper.StripLetters(StoryId.Substring(StoryId.IndexOf("-") + 1)));
				}
				return int.MaxValue;
			}
		}
	}

	public class Wall
	{
		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonProperty("polygon")]
		public GeometryBase MultiPolygon { get; set; }

		[JsonProperty("mesh")]
		public GeometryBase Mesh { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		[JsonProperty("unitId")]
		public string UnitId { get; set; }

		[JsonIgnore]
		public string BuildingId
		{
			get
			{
				// UnitId takes precedence over StoryId, and each needs a hyphen, or Substring
				// throws.
				if (UnitId != null)
				{
					  return UnitId.Substring(0, UnitId.IndexOf("-"));
				}
				else if (StoryId != null)
				{
					return StoryId.Substring(0, StoryId.IndexOf("-"));
				}
				return null;
			}
		}

		[JsonIgnore]
		public int Story
		{
			get
			{
				if (UnitId != null)
				{
					// The unit branch takes only the second hyphen part ("b1-2-7" gives "2"),
					// whereas the story branch takes everything after the first hyphen ("b1-2-7"
					// gives "2-7"). A UnitId with no hyphen gives int.MaxValue.
					var values = UnitId.Split('-');
					if (values.Length > 1) return int.Parse(VariantDataHelper.StripLetters(values[1]));
					return int.MaxValue;
				}
				else if (StoryId != null)
				{
					return int.Parse(VariantDataHelper.StripLetters(StoryId.Substring(StoryId.IndexOf("-") + 1)));
				}
				return int.MaxValue;
			}
		}
	}


	public class Balcony
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("planBalconyId")]
		public string PlanBalconyId { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		[JsonProperty("buildingId")]
		public string BuildingId { get; set; }

		[JsonProperty("polygon")]
		public GeometryBase Polygon { get; set; }

		[JsonProperty("meshes")]
		public List<GeometryBase> Meshes { get; set; }

		[JsonProperty("area")]
		[JsonConverter(typeof(DoubleSquareMeterConverter))]
		public double Area { get; set; }

		[JsonProperty("spaceTypeId")]
		public string SpaceTypeId { get; set; }

		[JsonProperty("programId")]
		public string ProgramId { get; set; }
	}

	public class WallSegment
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		[JsonProperty("unitId")]
		public string UnitId { get; set; }

		[JsonProperty("segment")]
		public Polyline Segment { get; set; }

		[JsonProperty("geometry")]
		public GeometryType Geometry { get; set; }
	}

	public class Divider
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonProperty("segment")]
		public Polyline Segment { get; set; }

		[JsonProperty("storyId")]
		public string StoryId { get; set; }

		[JsonProperty("unitId")]
		public string UnitId { get; set; }
	}

	public class Space
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Without JsonProperty, Newtonsoft maps this property under its own name "UnitId".
		/// </summary>
		public string UnitId { get; set; }

		[JsonProperty("polygon")]
		public Polygon Polygon { get; set; }

		[JsonProperty("spaceType")]
		public string SpaceType { get; set; }

		[JsonProperty("spaceTypeId")]
		public string SpaceTypeId { get; set; }

		[JsonProperty("labelPosition")]
		[JsonConverter(typeof(DoubleMetricArrayConverter))]
		public double[] LabelPosition { get; set; }

		[JsonProperty("boundsPolygon")]
		public Polygon BoundsPolygon { get; set; }
	}

	public class VariantDataInfo
	{
		[JsonProperty("path")]
		public string Path { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("url")]
		public string Url { get; set; }

	}

	public class ManifestData
	{
		[JsonProperty("engine")]
		public EngineData Engine { get; set; }

		[JsonProperty("data")]
		public ZensavoData Data { get; set; }
	}

	/// <summary>
	/// With no members, any "engine" content is dropped when reading and written back as an empty
	/// object.
	/// </summary>
	public class EngineData
	{
	}

	public class ZensavoData
	{
		[JsonProperty("metadata")]
		public Dictionary<string, ZensavoMetaData> MetaData { get; set; }
	}

	public class ZensavoMetaData
	{
		[JsonProperty("filePath")]
		public string FilePath { get; set; }
	}

	public class VariantData
	{
		[JsonProperty("value")]
		public object Value { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// Version starts as "1" for new objects and for JSON without "version"; Equals does not
		/// compare it.
		/// </summary>
		[JsonProperty("version")]
		public string Version { get; set; } = "1";

		/// <summary>
		/// Lists are compared as sets through Except, so order and duplicates are ignored: [a, a,
		/// b] equals [b, a]. A null Value equals only a null Value. The other Value is cast without
		/// a check, so a list on one side and a different type on the other throws.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is VariantData)) return false;
			var left = (VariantData)obj;
			if (left.Type != Type || (left.Value == null) != (Value == null)) return false;
			if (left.Value is IEnumerable<GeometryBase>)
			{
				var enumerableLeft = (List<GeometryBase>)left.Value;
				var enumerableRight = (List<GeometryBase>)Value;

				// Except uses the default equality of GeometryBase, so element matching depends on
				// how GeometryBase defines Equals and GetHashCode.
				var leftExcept = enumerableLeft.Except(enumerableRight).ToArray();
				var rightExcept = enumerableRight.Except(enumerableLeft).ToArray();
				return rightExcept.Length == 0 && leftExcept.Length == 0;
			}
			else if (left.Value is IEnumerable<object> leftObject)
			{
				var rightObject = (IEnumerable<object>)Value;
				var leftExcept = leftObject.Except(rightObject).ToArray();
				var rightExcept = rightObject.Except(leftObject).ToArray();
				return rightExcept.Length == 0 && leftExcept.Length == 0;
			}
			else if (Value == null && left.Value == null)
			{
				return true;
			}
			else if ((Value != null && left.Value == null) || (Value == null && left.Value != null))
			{
				return false;
			}
			// Non-list values are compared by the Equals of the left value.
			return left.Value.Equals(Value);
		}

		/// <summary>
		/// Lists, which Equals compares as sets, are left out of the hash, so equal data hashes
		/// alike.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(Type, Value is IEnumerable<object> ? null : Value);

		/// <summary>
		/// Both dictionaries must be non-null. Keys come from the union of both in dictionary
		/// order. A key is reported when it exists in only one dictionary or when its two entries
		/// are not Equal. A key mapped to null on both sides is not reported. Example: {a:X, b:Y}
		/// against {b:Y', c:Z}, where Y equals Y', gives ["a", "c"].
		/// </summary>
		public static List<string> CompareVariantData(Dictionary<string, VariantData> indexedVariantData1, Dictionary<string, VariantData> indexedVariantData2)
		{
			var rawChanges = new List<string>();
			var keys = indexedVariantData1.Keys.Union(indexedVariantData2.Keys).ToArray();
			foreach (var key in keys)
			{
				indexedVariantData1.TryGetValue(key, out VariantData value1);
				indexedVariantData2.TryGetValue(key, out VariantData value2);
				if ((value1 != null || value2 != null) && (value1 == null || !value1.Equals(value2)))
				{
					rawChanges.Add(key);
				}
			}
			return rawChanges;
		}
	}
}
