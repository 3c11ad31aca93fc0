/*
 * Holds one process-wide current unit, millimetres until set, read and written through Units, plus
 * fixed factors for converting to and from millimetres.
 */
namespace EvnoLio
{
	public static class UnitHandler
	{
		public enum UnitType
		{
            mm,
			feet,
			m,
            cm,
			dm,
			inches
		};
		private static UnitType units = UnitType.mm;

		public static UnitType Units { get => units; set => units = value; }

		/// <summary>
		/// Multiply feet by this to get millimetres: 2 feet × 304.8 = 609.6 mm.
		/// </summary>
		public readonly static double feetToMm = 304.8;
		public readonly static double squareMeterToSquareFeet = 10.7639;
		public readonly static double mmToFeet = 0.00328084;
		public readonly static double inchesToMm = 25.4;
		public readonly static double mmToInches = 0.0393701;
		public readonly static double mToMm = 1000;
		public readonly static double mmToM = 0.001;
		public readonly static double dmToMm = 100;
		public readonly static double mmToDm= 0.01;
		public readonly static double cmToMm = 10;
		public readonly static double mmToCm = 0.1;
	}
}
