/*
 * Converts single lengths and areas between JSON and the unit chosen in UnitHandler.Units.
 * GetUnitModifier gives the factor that JSON numbers are multiplied by when read and divided by
 * when written, and the program's other length converters use it too. The area converter uses its
 * own square factor and applies it only for feet and inches.
 */
using Newtonsoft.Json;
using System;

namespace EvnoLio
{
    internal class DoubleMetricConverter : JsonConverter<double>
    {
        /// <summary>
        /// mm gives 1, so in that unit JSON and memory values are equal. The other units return
        /// constants from UnitHandler, and a unit without a branch here throws.
        /// </summary>
        public static double GetUnitModifier(UnitHandler.UnitType unitType)
        {
            if (unitType == UnitHandler.UnitType.mm)
                return 1;
            if (unitType == UnitHandler.UnitType.feet)
                return UnitHandler.mmToFeet;
            if (unitType == UnitHandler.UnitType.m)
                return UnitHandler.mmToM;
            if (unitType == UnitHandler.UnitType.cm)
                return UnitHandler.mmToCm;
            if (unitType == UnitHandler.UnitType.dm)
                return UnitHandler.mmToDm;
            if (unitType == UnitHandler.UnitType.inches)
                return UnitHandler.mmToInches;

            throw new Exception("Unknown UnitType:" + unitType.ToString());
        }

        public override double ReadJson(JsonReader reader, Type objectType, double existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            double value = Convert.ToDouble(reader.Value);
            return value * GetUnitModifier(UnitHandler.Units);
        }
        public override void WriteJson(JsonWriter writer, double value, JsonSerializer serializer)
        {
            // Writing divides by the same factor that reading multiplied by, so a value read and
            // written under one unit setting comes back as it was.
            writer.WriteValue((value / GetUnitModifier(UnitHandler.Units)));
        }
    }
    internal class DoubleNullableMetricConverter : JsonConverter<double?>
    {
        public override double? ReadJson(JsonReader reader, Type objectType, double? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null gives null rather than being turned into a number.
            if (reader.TokenType == JsonToken.Null)
                return null;
            double value = Convert.ToDouble(reader.Value);
            return value * DoubleMetricConverter.GetUnitModifier(UnitHandler.Units);
        }
        public override void WriteJson(JsonWriter writer, double? value, JsonSerializer serializer)
        {
            if (!value.HasValue)
            {
                writer.WriteNull();
            }
            else
                writer.WriteValue((value.Value / DoubleMetricConverter.GetUnitModifier(UnitHandler.Units)));
        }
    }

    internal class DoubleSquareMeterConverter : JsonConverter<double>
    {
        public override double ReadJson(JsonReader reader, Type objectType, double existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Feet and inches both use squareMeterToSquareFeet. Every other unit, millimetres
            // included, reads and writes the number as it is.
            if (UnitHandler.Units == UnitHandler.UnitType.feet || UnitHandler.Units == UnitHandler.UnitType.inches)
            {
                return Convert.ToDouble(reader.Value) * UnitHandler.squareMeterToSquareFeet;
            }
            else
            {
                // no unit conversion needed
                return Convert.ToDouble(reader.Value);
            }
        }
        public override void WriteJson(JsonWriter writer, double value, JsonSerializer serializer)
        {
            if (UnitHandler.Units == UnitHandler.UnitType.feet || UnitHandler.Units == UnitHandler.UnitType.inches)
            {
                writer.WriteValue((value / UnitHandler.squareMeterToSquareFeet));
            }
            else
            {
                // no unit conversion needed
                writer.WriteValue(value);
            }

        }
    }
}
