namespace JalneLia.Models.Enums
{
    /// <summary>
    /// Which version field of an installed file gives the installed version.
    /// </summary>
    public enum VersionLocationTypes
    {
        File,
        Product,
        ComputedFile,
        ComputedProduct
    }
}
