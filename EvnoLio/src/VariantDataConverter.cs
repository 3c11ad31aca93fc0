using System;
using System.Collections.Generic;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EvnoLio
{
    /// <summary>
    /// Two-stage converter. A VariantData object is read first, and its "type" field is stored in
    /// _valueType. That stored tag then picks the concrete type for the nested value, which arrives
    /// with objectType == object.
    /// </summary>
    public class VariantDataConverter : CustomCreationConverter<VariantData>
    {
        /// <summary>
        /// This state carries over between calls, so an instance of the converter relies on each
        /// VariantData's "type" being read before its value. The tag from the previous object stays
        /// in place until the next one overwrites it.
        /// </summary>
        private string _valueType;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Every branch requires objectType == object. A VariantData target always falls
            // through to the final else.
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
                var geometryBase = serializer.Deserialize<GeometryBase>(reader);
                return geometryBase;

            }
            else if (objectType == typeof(object) && (_valueType == "array<mesh>" || _valueType == "array<polyline>" || _valueType == "array<point>" || _valueType == "array<brep>" || _valueType == "array<geometry>"))
            {
                var geometryBaseList = serializer.Deserialize<List<GeometryBase>>(reader);
                return geometryBaseList;

            }
            else if (objectType == typeof(object) && (_valueType == "array<array<mesh>>" || _valueType == "array<array<polyline>>"))
            {
                var geometryBaseList = serializer.Deserialize<List<List<GeometryBase>>>(reader);
                return geometryBaseList;

            }
            else if (objectType == typeof(object) && _valueType == "array<input_group>")
            {
                var inputGroup = serializer.Deserialize<List<InputGroup>>(reader);
                return inputGroup;

            }
            else if (objectType == typeof(object) && _valueType == "context")
            {
                var geometryGroup = serializer.Deserialize<GeometryGroup>(reader);
                return geometryGroup;
            }
            else if (objectType == typeof(object) && _valueType == "array<space>")
            {
                var spaces = serializer.Deserialize<List<Space>>(reader);
                return spaces;
            }
            else if (objectType == typeof(object) && _valueType == "array<wall_segment>")
            {
                var wallSegments = serializer.Deserialize<List<WallSegment>>(reader);
                return wallSegments;
            }
            else if (objectType == typeof(object) && _valueType == "array<divider>")
            {
                var dividers = serializer.Deserialize<List<Divider>>(reader);
                return dividers;

            }
            else if (objectType == typeof(object) && _valueType == "resource_graph")
            {
                var resourceGraph = serializer.Deserialize<ResourceGraph>(reader);
                return resourceGraph;

            }
            else if (objectType == typeof(object) && _valueType == "array<transition>")
            {
                var transitions = serializer.Deserialize<List<Transition>>(reader);
                return transitions;

            }
            else if (objectType == typeof(object) && _valueType == "array<window>")
            {
                var windows = serializer.Deserialize<List<Window>>(reader);
                return windows;
            }
            else if (objectType == typeof(object) && _valueType == "array<balcony>")
            {
                var balconies = serializer.Deserialize<List<Balcony>>(reader);
                return balconies;
            }
            else if (objectType == typeof(object) && _valueType == "array<plan_object_instance>")
            {
                var planObjectInstance = serializer.Deserialize<List<PlanObjectInstance>>(reader);
                return planObjectInstance;
            }
            else if (objectType == typeof(object) && _valueType == "variant_stats")
            {
                var variantStats = serializer.Deserialize<VariantStats>(reader);
                return variantStats;
            }
            else if (objectType == typeof(object) && _valueType == "plan_template")
            {
                var planTemplate = serializer.Deserialize<PlanTemplate>(reader);
                return planTemplate;
            }
            else if (objectType == typeof(object) && _valueType == "array<plan_template>")
            {
                var planTemplates = serializer.Deserialize<List<PlanTemplate>>(reader);
                return planTemplates;
            }
            else if (objectType == typeof(object) && _valueType == "array<story_container>")
            {
                var storyCollection = serializer.Deserialize<StoryContainers>(reader);
                return storyCollection;
            }
            else
            {
                // Fallback path: it reads the whole token so that "type" can be inspected before
                // the object is deserialised.
                JToken token = JToken.ReadFrom(reader);
                // A value of a type without its own branch is kept as it was read.
                if (objectType == typeof(VariantData) && token.Type == JTokenType.Object && token["type"] != null)
                {
                    _valueType = token["type"].ToString();
                    // Create VariantData
                    return base.ReadJson(token.CreateReader(), objectType, existingValue, serializer);
                }
                return objectType == typeof(object) ? token.ToObject<object>() : null;
            }
        }
        public override bool CanConvert(Type objectType)
        {
            // Claiming object lets this converter intercept the untyped value property that the
            // tag dispatch above depends on.
            return objectType == typeof(VariantData) || objectType == typeof(object);
        }


        public override VariantData Create(Type objectType)
        {
            // Any type other than VariantData gives null from the factory.
            if (objectType == typeof(VariantData))
                return new VariantData();
            return null;
        }
    }
}
