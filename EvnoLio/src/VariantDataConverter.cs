/*
 * Turns VariantData JSON into objects whose value gets a concrete type chosen by the JSON's own
 * "type" string. When asked for a VariantData, ReadJson reads the whole object, records its "type"
 * in a field, and lets the base creation converter build one through Create and populate it.
 * Because CanConvert also accepts object, an object-typed property read through this converter
 * comes back here, and the recorded string picks the list or class to deserialise it as. The
 * VariantData branch must therefore run before any object branch reads the field.
 */
using System;
using System.Collections.Generic;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EvnoLio
{
    public class VariantDataConverter : CustomCreationConverter<VariantData>
    {
        /// <summary>
        /// Set only when a VariantData object is read and never cleared, so it keeps the last type
        /// seen; while still null it sends object values to the final branch.
        /// </summary>
        private string _valueType;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Matching is exact and case-sensitive: "array<wall>" gives List<Wall>, while
            // "Array<Wall>" or "wall" falls to the last branch.
            if (objectType == typeof(object) && _valueType == "array<building>")
            {
                return serializer.Deserialize<List<Building>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<foundation>")
            {
                return serializer.Deserialize<List<Foundation>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<floor>")
            {
                return serializer.Deserialize<List<Floor>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<story>")
            {
                return serializer.Deserialize<List<Story>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<unit>")
            {
                return serializer.Deserialize<List<Unit>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<wall>")
            {
                return serializer.Deserialize<List<Wall>>(reader);
            }
            else if (objectType == typeof(object) && (_valueType == "polyline" || _valueType == "polygon" || _valueType == "site_boundary"))
            {
                // Three type names share this branch and yield one GeometryBase, not a list.
                return serializer.Deserialize<GeometryBase>(reader);

            }
            else if (objectType == typeof(object) && (_valueType == "array<mesh>" || _valueType == "array<polyline>" || _valueType == "array<point>" || _valueType == "array<brep>" || _valueType == "array<geometry>"))
            {
                return serializer.Deserialize<List<GeometryBase>>(reader);

            }
            else if (objectType == typeof(object) && (_valueType == "array<array<mesh>>" || _valueType == "array<array<polyline>>"))
            {
                // Nested arrays become a list of lists, one inner list per JSON array.
                return serializer.Deserialize<List<List<GeometryBase>>>(reader);

            }
            else if (objectType == typeof(object) && _valueType == "array<input_group>")
            {
                return serializer.Deserialize<List<InputGroup>>(reader);

            }
            else if (objectType == typeof(object) && _valueType == "context")
            {
                return serializer.Deserialize<GeometryGroup>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<space>")
            {
                return serializer.Deserialize<List<Space>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<wall_segment>")
            {
                return serializer.Deserialize<List<WallSegment>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<divider>")
            {
                return serializer.Deserialize<List<Divider>>(reader);

            }
            else if (objectType == typeof(object) && _valueType == "resource_graph")
            {
                return serializer.Deserialize<ResourceGraph>(reader);

            }
            else if (objectType == typeof(object) && _valueType == "array<transition>")
            {
                return serializer.Deserialize<List<Transition>>(reader);

            }
            else if (objectType == typeof(object) && _valueType == "array<window>")
            {
                return serializer.Deserialize<List<Window>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<balcony>")
            {
                return serializer.Deserialize<List<Balcony>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<plan_object_instance>")
            {
                return serializer.Deserialize<List<PlanObjectInstance>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "variant_stats")
            {
                return serializer.Deserialize<VariantStats>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "plan_template")
            {
                return serializer.Deserialize<PlanTemplate>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<plan_template>")
            {
                return serializer.Deserialize<List<PlanTemplate>>(reader);
            }
            else if (objectType == typeof(object) && _valueType == "array<story_container>")
            {
                // Gives a StoryContainers object rather than a List, despite the array prefix.
                return serializer.Deserialize<StoryContainers>(reader);
            }
            else
            {
                // The value is read in full first, so the reader has moved past it whichever path
                // follows.
                JToken token = JToken.ReadFrom(reader);
                // A value of a type without its own branch is kept as it was read.
                if (objectType == typeof(VariantData) && token.Type == JTokenType.Object && token["type"] != null)
                {
                    // Example: {"type":"array<wall>", ...} sets the field to array<wall>, so an
                    // object-typed property filled in the populate below is read as List<Wall>; a
                    // fresh reader over the token is needed because the original has already moved
                    // on.
                    _valueType = token["type"].ToString();
                    // Create VariantData
                    return base.ReadJson(token.CreateReader(), objectType, existingValue, serializer);
                }
                // VariantData JSON without a "type" property, or that is not an object (such as
                // null), yields null rather than an empty VariantData.
                return objectType == typeof(object) ? token.ToObject<object>() : null;
            }
        }
        /// <summary>
        /// Claiming object as well as VariantData is what routes untyped values by the recorded
        /// type string.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(VariantData) || objectType == typeof(object);
        }


        /// <summary>
        /// Called from the base ReadJson; gives an empty VariantData for it to fill, and null for
        /// any other requested type.
        /// </summary>
        public override VariantData Create(Type objectType)
        {
            if (objectType == typeof(VariantData))
                return new VariantData();
            return null;
        }
    }
}
