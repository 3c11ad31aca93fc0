namespace Zensavo.GrasshopperPlugin
{
    /// <summary>
    /// The sub-categories of the Zensavo tab; components use the name as the sub-category text.
    /// </summary>
    public enum ZensavoCategories
    {
        Hierarchy,
        Geometry,
        Libraries,
        GeneratePlans,
        Debug
    }
}
