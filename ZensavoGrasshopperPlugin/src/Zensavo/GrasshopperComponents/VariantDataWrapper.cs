namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// One upload an upload component wants made. VariantDataPath is the variant data path the
    /// value replaces, or "N/A" for an action that is not tied to one path; VariantDataType is
    /// the data type tag sent with a path upload, or the action type; Weight is how much data it
    /// carries (items or stories), for progress.
    /// </summary>
    public class VariantDataWrapper
    {
        public object VariantData { get; set; }
        public string VariantDataPath { get; set; }
        public string VariantDataType { get; set; }
        public int Weight { get; set; }
    }
}
