/*
 * Reads and writes a JSON object whose values are number arrays. Only the elements at positions 3,
 * 7 and 11 of each array are converted between the JSON unit and UnitHandler.Units; all other
 * elements pass through unchanged. The factor comes from DoubleMetricConverter.GetUnitModifier
 * when each call runs, so reading and writing round-trip only while the unit setting stays the
 * same.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EvnoLio
{
    internal class DoubleArrayMetricStringDictionaryTransforms : JsonConverter<Dictionary<string,double[]>>
    {
        public override Dictionary<string, double[]> ReadJson(JsonReader reader, Type objectType, Dictionary<string, double[]> value, bool hasExistingValue, JsonSerializer serializer)
        {
            return ReadArray(reader, DoubleMetricConverter.GetUnitModifier(UnitHandler.Units));
        }

        /// <summary>
        /// Called with the reader on the opening brace, and each Read moves one token. The loop
        /// stops at the first closing brace, so an empty object gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, double[]> ReadArray(JsonReader reader, double unitModifier)
        {
            var values = new Dictionary<string, double[]>();
            string currentKey = "";
            List<double> currentArray = null;
            int valueIndex = 0;
            do
            {
                reader.Read();
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // An array is stored when the next key begins, and valueIndex starts over for
                    // it. The last array has no key after it and is stored after the loop. A
                    // repeated key makes Add throw.
                    if (currentArray != null)
                    {
                        values.Add(currentKey, currentArray.ToArray());
                        valueIndex = 0;
                    }
                    currentKey = reader.Value.ToString();
                    currentArray = new List<double>();
                }
                else if (reader.TokenType == JsonToken.EndObject) continue;
                else
                {
                    // Array start and end tokens have null values and are skipped, so valueIndex counts
                    // numbers only.
                    if (reader.Value != null)
                    {
                        // For [1,2,3,4,5] with factor f, the result is [1,2,3,4*f,5].
                        if (valueIndex == 3 || valueIndex == 7 || valueIndex == 11) // units 
                            currentArray.Add(Convert.ToDouble(reader.Value) * unitModifier);
                        else
                            currentArray.Add(Convert.ToDouble(reader.Value));
                        valueIndex += 1;
                    }

                }
            } while (reader.TokenType != JsonToken.EndObject);
            if (currentArray != null)
            {
                values.Add(currentKey, currentArray.ToArray());
            }
            return values;
        }
        /// <summary>
        /// Writing divides the elements at positions 3, 7 and 11 back, as reading scaled them.
        /// </summary>
        public override void WriteJson(JsonWriter writer, Dictionary<string, double[]> value, JsonSerializer serializer)
        {
            var newDictionary = new Dictionary<string, double[]>();
            foreach (var key in value.Keys)
            {
                newDictionary.Add(key, new double[value[key].Length]);
                for (int i = 0; i < value[key].Length; i++)
                {
                    newDictionary[key][i] = i == 3 || i == 7 || i == 11 ? value[key][i] / DoubleMetricConverter.GetUnitModifier(UnitHandler.Units) : value[key][i];
                }
            }
            serializer.Serialize(writer, newDictionary);
        }
    }
}
