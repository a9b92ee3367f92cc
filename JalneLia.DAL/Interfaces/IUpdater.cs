/*
 * Declares queries over one catalog database's node tree. Initialize is given an HTTP service, a
 * remote file and a database type T that it creates with new(). The other members return products
 * and nodes, either all of them or filtered by an access-key locker, by a locker plus one key, or
 * by Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalneLia.Models;
using JalneLia.Models.Interfaces;

namespace JalneLia.DAL.Interfaces
{
    /// <summary>
    /// The node tree of one downloaded catalog database.
    /// </summary>
    public interface IUpdater : IDisposable
    {
        IUpdaterDatabase Database { get; set; }

        Task Initialize<T>(HttpService i_HttpService, IRemoteFile i_File) where T : IUpdaterDatabase, new();

        IEnumerable<ProductRemote> GetAllProducts(AccessKeyLocker i_AccessKeys);

        IEnumerable<Node> GetAllNodes();

        IEnumerable<Node> GetAllNodes(AccessKeyLocker i_Locker, string i_AccessKey);

        IEnumerable<Node> FindByGuid(Guid i_Guid);
    }
}
