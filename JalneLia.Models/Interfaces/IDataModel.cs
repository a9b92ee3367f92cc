namespace JalneLia.Models.Interfaces
{
    /// <summary>
    /// A document kept in the update database; the id is its key.
    /// </summary>
    public interface IDataModel
    {
        int Id { get; set; }
    }
}
