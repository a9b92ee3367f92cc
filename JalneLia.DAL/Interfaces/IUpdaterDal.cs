namespace JalneLia.DAL.Interfaces
{
    /// <summary>
    /// The updater's jobs: refresh the catalog, download, install and uninstall packages. Callers
    /// hold UpdaterDal itself, so nothing is called through this interface.
    /// </summary>
    public interface IUpdaterDal
    {
    }
}
