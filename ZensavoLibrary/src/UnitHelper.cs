/*
 * Converts between millimetres and the active Rhino document's model units, and builds height and
 * area labels for display. Each method reads RhinoDoc.ActiveDoc on every call, so its results
 * follow whichever document is active. With no document, the height divisor is 1000 and the
 * millimetre conversions return their input unchanged. FormatHeight pairs GetUnitHeightModifier
 * with GetUnitHeightString, so feet documents show in ft and every other unit system shows in
 * metres.
 */
using EvnoLio;
using UnitConverter = EvnoLio.UnitHandler;
using Rhino;

namespace Zensavo
{
    public static class UnitHelper
    {
        /// <summary>
        /// Divisor from drawing units to the height display unit: feet and metres 1, decimetres 10,
        /// centimetres 100, inches 1000 / 25.4, everything else including no document 1000, so 3500
        /// millimetres displays as 3.5 m.
        /// </summary>
        internal static double GetUnitHeightModifier()
        {
            if (RhinoDoc.ActiveDoc == null)
                return 1000.0;
            else
            {
                if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
                {
                    return 1.0;
                }
                else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Meters)
                {
                    return 1.0;
                }
                else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Centimeters)
                {
                    return 100.0;
                }
                else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Decimeters)
                {
                    return 10.0;
                }
                else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Inches)
                {
                    // Turns inches into metres: 100 inches divided by 1000 / 25.4 (about 39.37)
                    // gives 2.54.
                    return 1000.0 / 25.4;
                }
                else
                {
                    return 1000.0;
                }
            }
        }

        /// <summary>
        /// Only a feet document yields "ft". Every other case, including no document, yields "m",
        /// matching the divisors above, which all produce metres for non-feet units.
        /// </summary>
        internal static string GetUnitHeightString()
        {
            if (RhinoDoc.ActiveDoc is not null && RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
                return "ft";
            else
                return "m";
        }

        /// <summary>
        /// Example: in a feet document the divisor is 1, so a raw 12 is passed to NiceNumber as 12
        /// and gets the suffix "ft".
        /// </summary>
        internal static string FormatHeight(double rawHeight, int decimals = 1)
        {
            return RhinoHelper.NiceNumber(rawHeight / GetUnitHeightModifier(), decimals) + GetUnitHeightString();
        }


        /// <summary>
        /// Follows the same rule as GetUnitHeightString: "sqft" only for feet, "m²" otherwise.
        /// </summary>
        internal static string GetUnitSquareString()
        {
            if (RhinoDoc.ActiveDoc is not null && RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
                return "sqft";
            else
                return "m²";
        }

        /// <summary>
        /// Multiplies by the EvnoLio millimetre-to-unit factor. Millimetres and any unit system not
        /// listed return the value as given.
        /// </summary>
        public static double GetMmValueInRhinoUnits(double valueInMm) 
        {
            if (RhinoDoc.ActiveDoc == null) return valueInMm;

            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
                return valueInMm * UnitConverter.mmToFeet;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Inches) 
                return valueInMm * UnitConverter.mmToInches;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Meters) 
                return valueInMm * UnitConverter.mmToM;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Decimeters) 
                return valueInMm * UnitConverter.mmToDm;
            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Centimeters)
                return valueInMm * UnitConverter.mmToCm;
            else 
                return valueInMm;
        }

        /// <summary>
        /// Inverse of GetMmValueInRhinoUnits: it divides by the same factors, so converting a value
        /// there and back returns it unchanged for each unit system.
        /// </summary>
        public static double GetRhinoUnitsInMmValue(double valueInRhinoUnits)
        {
            if (RhinoDoc.ActiveDoc == null) return valueInRhinoUnits;

            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Feet)
                return valueInRhinoUnits / UnitConverter.mmToFeet;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Inches)
                return valueInRhinoUnits / UnitConverter.mmToInches;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Meters)
                return valueInRhinoUnits / UnitConverter.mmToM;
            else if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Decimeters)
                return valueInRhinoUnits / UnitConverter.mmToDm;
            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Centimeters)
                return valueInRhinoUnits / UnitConverter.mmToCm;
            else
                return valueInRhinoUnits;
        }
    }
}
