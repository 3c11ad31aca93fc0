/*
 * Json.NET converters for flat and jagged number arrays. Each number is multiplied by the factor
 * from DoubleMetricConverter.GetUnitModifier when read and divided by it when written, so values
 * in memory follow UnitHandler.Units. Both readers start on the outer opening bracket and read
 * tokens up to its matching close.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EvnoLio
{
    internal class DoubleMetricArrayConverter : JsonConverter<double[]>
    {
        public override double[] ReadJson(JsonReader reader, Type objectType, double[] existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return ReadArray(reader, DoubleMetricConverter.GetUnitModifier(UnitHandler.Units));
        }

        private static double[] ReadArray(JsonReader reader, double unitModifier)
        {
            var values = new List<double>();
            

            // For an empty array the first Read yields the closing bracket, and continue jumps to
            // the loop test, which ends the loop.
            do
            {
                reader.Read();
                if (reader.TokenType == JsonToken.EndArray)
                    continue;
                if (reader.Value is BigInteger) {
                    values.Add((double)(BigInteger)reader.Value);
                    continue;
                }
                values.Add(Convert.ToDouble(reader.Value) * unitModifier);

            } while (reader.TokenType != JsonToken.EndArray);
            return values.ToArray();
        }
        public override void WriteJson(JsonWriter writer, double[] value, JsonSerializer serializer)
        {

            var newValue = new double[value.Length];
            for (var i = 0; i < value.Length; i++)
            {
                newValue[i] = value[i] / DoubleMetricConverter.GetUnitModifier(UnitHandler.Units);
            }

            serializer.Serialize(writer, newValue);
        }
    }

    internal class DoubleMetric2dArrayConverter : JsonConverter<double[][]>
    {
        public override double[][] ReadJson(JsonReader reader, Type objectType, double[][] existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return Read2dArray(reader, DoubleMetricConverter.GetUnitModifier(UnitHandler.Units));
        }

        private static double[][] Read2dArray(JsonReader reader, double unitModifier)
        {
            var values = new List<List<double>>();
            List<double> currentArray = new List<double>();

            // state is the bracket depth and starts at 1 because the outer bracket was already
            // read. For [[1,2],[3]], the first inner bracket raises it to 2 and its close stores
            // [1,2] and drops it to 1. The same happens for [3], and the outer close brings it to
            // 0 and ends the loop.
            int state = 1;

            do
            {
                reader.Read();
                if (reader.TokenType != JsonToken.EndArray && reader.TokenType != JsonToken.StartArray)
                {
                    currentArray.Add(Convert.ToDouble(reader.Value) * unitModifier);
                }
                else if (reader.TokenType == JsonToken.StartArray)
                {
                    currentArray = new List<double>();
                    state += 1;
                }
                else if (reader.TokenType == JsonToken.EndArray && state == 2)
                {
                    values.Add(currentArray);
                    state -= 1;
                }
                else if (reader.TokenType == JsonToken.EndArray && state == 1)
                {
                    state -= 1;
                }
                


            } while (state > 0);
            return ListTo2dArray(values);
        }

        private static double[][] ListTo2dArray(List<List<double>> values)
        {
            // Each inner array keeps its own length, so the result is jagged.
            var newArray = new double[values.Count][];

            for(int i = 0; i < values.Count; i++)
            {
                newArray[i] = values[i].ToArray();
            }

            return newArray;
        }

        public override void WriteJson(JsonWriter writer, double[][] value, JsonSerializer serializer)
        {
            var newValue = new double[value.Length][];
            for (var i = 0; i < value.Length; i++)
            {
                newValue[i] = new double[value[i].Length];
                for (int j = 0; j < value[i].Length; j++)
                    newValue[i][j] = value[i][j] / DoubleMetricConverter.GetUnitModifier(UnitHandler.Units);
            }

            serializer.Serialize(writer, newValue);
        }
    }
}
