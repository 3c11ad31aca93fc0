using System;
using System.Linq;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// The output names shared by the window components (Windows In Variant and Windows
    /// Position), so their outputs keep the same names.
    /// </summary>
    public static class WindowComponent
    {
        public static readonly string planeName = "Plane";
        public static readonly string windowWidthName = "Width";
        public static readonly string windowTypeName = "Type";
        public static readonly string sillHeightName = "Sill Height";
        public static readonly string windowHeightName = "Height";

        /// <summary>The window definition ids the library knows, as "(standard, ...)".</summary>
        public static readonly string ValidWindowTypes = DescribeWindowTypes();

        private static string DescribeWindowTypes()
        {
            try
            {
                return "(" + string.Join(", ", WindowHelper.WindowDefinitions.Keys.OrderBy(key => key)) + ")";
            }
            catch (Exception)
            {
                return "(see the window definitions of the Zensavo library)";
            }
        }
    }
}
