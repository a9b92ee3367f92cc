namespace JalneLia.Models
{
    /// <summary>
    /// The group a product is shown under.
    /// </summary>
    public class ProductGroup
    {
    }
}
