/*
 * Reads and writes JSON objects of named numbers, multiplying each value by unitValue on read and
 * dividing by it on write. unitValue is virtual and is passed into the static reader, so the area
 * subclass swaps in its own factor while sharing the same parsing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EvnoLio
{
    internal class DoubleMetricStringDictionary : JsonConverter<Dictionary<string, double>>
    {

        public virtual double unitValue {get => DoubleMetricConverter.GetUnitModifier(UnitHandler.Units);}
        public override Dictionary<string, double> ReadJson(JsonReader reader, Type objectType, Dictionary<string, double> value, bool hasExistingValue, JsonSerializer serializer)
        {
            return ReadArray(reader, unitValue);
        }

        private static Dictionary<string, double> ReadArray(JsonReader reader, double unitModifier)
        {
            var values = new Dictionary<string, double>();
            string currentKey = "";
            // Each key is held until its value token arrives, and the first closing brace ends the
            // loop. An empty object gives an empty dictionary, and a repeated key makes Add throw.
            do
            {
                reader.Read();
                if (reader.TokenType == JsonToken.PropertyName)
                    currentKey = reader.Value.ToString();
                else if (reader.TokenType == JsonToken.EndObject) continue;
                else
                {
                    values.Add(currentKey, Convert.ToDouble(reader.Value) * unitModifier);
                }
            } while (reader.TokenType != JsonToken.EndObject);
            return values;
        }
        public override void WriteJson(JsonWriter writer, Dictionary<string, double> value, JsonSerializer serializer)
        {
            var newDictionary = new Dictionary<string, double>();
            foreach(var key in value.Keys)
            {
                newDictionary.Add(key, value[key] / unitValue);
            }

            serializer.Serialize(writer, newDictionary);
        }
    }

    internal class DoubleSquareMeterStringDictionary : DoubleMetricStringDictionary
    {
        /// <summary>
        /// Feet and inches use the square-feet factor, and all other units give 1, leaving areas
        /// unchanged.
        /// </summary>
        public override double unitValue { get { 
                if (UnitHandler.Units == UnitHandler.UnitType.feet || UnitHandler.Units == UnitHandler.UnitType.inches)
                    return UnitHandler.squareMeterToSquareFeet;
                return 1;
        } }
    }
}
