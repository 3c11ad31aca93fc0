using System.Collections.Generic;
using System;
using System.Linq;
using EvnoLio.Geometry;

namespace Zensavo
{
    /// <summary>
    /// Plan object template sent as JSON. Type is fixed and always serialized as
    /// "plan_object_template".
    /// </summary>
    public class FurnitureObject
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("shape2d")]
        public List<GeometryBase> Shape2d { get; set; }

        [Newtonsoft.Json.JsonProperty("objectType")]
        public string ObjectType { get; set; }

        // accessibilityBounds are the polyline that determines the bounds of the box, as well as its accessibility requirements
        [Newtonsoft.Json.JsonProperty("accessibilityBounds")]
        public Polygon AccessibilityBounds { get; set; }

        // the same polyline with no accessibility clearance space perimeter around it
        [Newtonsoft.Json.JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        [Newtonsoft.Json.JsonProperty("type")] 
        public string Type => "plan_object_template";

        [Newtonsoft.Json.JsonProperty("tags")]
        public List<string> Tags { get; set; }


        public FurnitureObject()
        {
        }

        /// <summary>
        /// ObjectType is set to "furniture" only by this constructor and the one chained from it.
        /// The parameterless one leaves it null.
        /// </summary>
        public FurnitureObject(string name)
        {
            Name = name;
            ObjectType = "furniture";
        }

        public FurnitureObject(string name, string id) : this(name)
        {
            Id = id;
        }

        public static List<string> ComparePlanObjects(FurnitureObject planObject1, FurnitureObject planObject2)
        {
            if (planObject1 == null || planObject2 == null) return null;

            var diff = new List<string>();
            // Each name is added when the two values differ, so the list holds the parts that
            // changed. Bounds and AccessibilityBounds must be non-null on the first object, and
            // Shape2d on both, or this throws.
            if (!planObject1.Bounds.Equals(planObject2.Bounds)) diff.Add("bounds_inner");
            if (!planObject1.AccessibilityBounds.Equals(planObject2.AccessibilityBounds)) diff.Add("bounds_outer");
            // The shapes are compared item by item, in order.
            if (!planObject1.Shape2d.SequenceEqual(planObject2.Shape2d)) diff.Add("object_2d");

            return diff;
        }

        /// <summary>
        /// Equality rests on Id alone. Two objects with null Ids are equal whatever their other
        /// fields hold.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is FurnitureObject)) return false;
            var fObj = (FurnitureObject) obj;
            return Id == fObj.Id;
        }

        public override string ToString()
        {
            return Name;
        }


        /// <summary>
        /// The hash rests on Id alone, as Equals does.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id);
        }
    }
}
