using System.Threading.Tasks;
using JalneLia.Models.Interfaces;

namespace JalneLia.DAL.Interfaces
{
    /// <summary>
    /// Fetches the catalog location file and, through it, the catalog database that UpdateManger reads.
    /// </summary>
    public interface ICatalogManager
    {
        IUpdater UpdateManger { get; set; }

        Task Initialize<TDatabasetype>(HttpService i_HttpService, IRemoteFile i_CatalogLocationFile) where TDatabasetype : IUpdaterDatabase, new();
    }
}
