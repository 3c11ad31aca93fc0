/*
 * Picks the concrete geometry class for a JSON object from its type property. ReadJson loads the
 * whole token, stores that property in _currentObjectType, and hands a fresh reader to the base
 * class, which calls Create and then fills the new object's members. The field carries the type
 * between these two calls, so Create depends on ReadJson running first.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace EvnoLio
{
    public class GeometryBaseConverter : CustomCreationConverter<GeometryBase>
    {
        private string _currentObjectType;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            JToken token = JToken.ReadFrom(reader);

            if (token.Type == JTokenType.Object)
            {
                // An object without a type property makes token["type"] null, and ToString then
                // throws. Tokens that are not objects give null.
                _currentObjectType = token["type"].ToString();

                // Rest of the class is populated as normal
                return base.ReadJson(token.CreateReader(), objectType, existingValue, serializer);
            }

            return null;

        }
        public override bool CanConvert(Type objectType)
        {
            // Only the exact base type matches, so properties typed as a concrete class are read
            // by the default serializer.
            return objectType == typeof(GeometryBase);
        }
        
        public override GeometryBase Create(Type objectType)
        {
                
            switch (_currentObjectType)
            {
                case "group":
                    return new GeometryGroup();
                case "line":
                    return new Line();
                case "polyline":
                    return new Polyline();
                case "polygon":
                    return new Polygon();
                case "multipolygon":
                    return new MultiPolygon();
                case "mesh":
                    return new Mesh();
                case "point":
                    return new Point();
                case "bezier_curve":
                    return new BezierCurve();
                case "blockDefinition":
                    return new BlockDefinition();
                case "blockInstance":
                    return new BlockInstance();
                default:
                    throw new JsonSerializationException("Unknown geometry type: " + _currentObjectType);
            }
        }

    }
}
