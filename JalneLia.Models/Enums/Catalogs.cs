namespace JalneLia.Models.Enums
{
    public enum Catalogs
    {
        Unknown = 0,
        Default,
        Stable,
        InsiderFast
    }

    public static class CatalogsExtensions
    {
        /// <summary>
        /// The prefix of a catalog's file name: the insider catalog is a file of its own beside the
        /// stable one, which has none.
        /// </summary>
        public static string ToCatalogLabel(this Catalogs i_Catalog)
        {
            return i_Catalog == Catalogs.InsiderFast ? "InsiderFast." : string.Empty;
        }

        /// <summary>
        /// The query appended to the catalog's URL, so the server can tell the rings apart.
        /// </summary>
        public static string GetCatalogQueryString(this Catalogs i_Catalog)
        {
            return i_Catalog == Catalogs.InsiderFast ? "?catalog=InsiderFast" : string.Empty;
        }
    }
}
