using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalneLia.DAL.Interfaces;
using JalneLia.DAL.Services;
using JalneLia.Models;
using JalneLia.Models.Interfaces;
using NLog;

namespace JalneLia.DAL
{
    public class Updater: IUpdater
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();

        /// <summary>
        ///     Method to return the root Nodes from the Database. If they are not yet populated => populate
        /// </summary>
        /// <returns>Root Nodes</returns>
        public IList<Node> Nodes
        {
            get
            {
                // Loaded lazily on first read, and again after Initialize or Dispose clears the
                // cache.
                if(_nodes == null)
                {
                    _nodes = Database.ReadAll<Node>();
                    PopulateParents(_nodes);
                }

                return _nodes;
            }
        }

        public IUpdaterDatabase Database { get; set; }
        
        private IList<Node> _nodes;

        /// <summary>
        ///     Method to initialize the database by downloading the file first.
        /// </summary>
        /// <typeparam name="T">Type of database model</typeparam>
        /// <param name="i_HttpService">Storage services</param>
        /// <param name="i_File">File to Download.</param>
        public async Task Initialize<T>(HttpService i_HttpService, IRemoteFile i_File) where T : IUpdaterDatabase, new()
        {
            var ioService = new IoService(i_HttpService);
            Logger.Trace("  Downloading (" + i_File.Server.Server + "/" + i_File.File + ") => " + i_File.LocalLocation);

            // On a failed download the previous Database and cached nodes stay in place.
            if(!await ioService.Copy(i_File))
            {
                Logger.Error("  Error downloading " + i_File.File);
                return;
            }

            lock(_lock)
            {
                // Replacing the database and clearing the cached nodes under the lock makes the
                // next Nodes read reload from the new file; the previous database is closed first.
                Database?.Dispose();
                Database = new T();
                _nodes = null;
                Logger.Trace("  Initalizing database (" + i_File.LocalLocation + ")");

                Database?.Initialize(i_File);
            }
        }

        /// <summary>
        ///     Method to return all root products given an <see cref="AccessKeyLocker" />
        /// </summary>
        /// <param name="i_AccessKeys">AccessKeys for current user</param>
        /// <returns>List of Nodes matching user accesskeys.</returns>
        public IEnumerable<ProductRemote> GetAllProducts(AccessKeyLocker i_AccessKeys)
        {
            // A product is listed only if some descendant passes CanAccess; the product node
            // itself is not tested.
            lock(_lock)
                return Nodes.Where(product => product.Children.TraverseNodes(i_AccessKeys.CanAccess).Any())
                    .Select(product => ProductRemote.ProductRemoteFromNode(product)).ToList();
        }

        public IEnumerable<Node> GetAllNodes(AccessKeyLocker i_AccessKeys)
        {
            lock(_lock)
                return Nodes.TraverseNodes(i_AccessKeys.CanAccess);
        }
        public IEnumerable<Node> GetAllNodes(AccessKeyLocker i_Locker, string i_AccessKey)
        {
            lock(_lock) return Nodes.TraverseNodes(x => i_Locker.CanAccessSingleKey(x,i_AccessKey));
        }
        public IEnumerable<Node> GetAllNodes() { lock(_lock) return Nodes; }
        public IEnumerable<Node> FindByGuid(Guid i_Guid)
        {
            lock(_lock) return Nodes.TraverseNodes(i_X => i_X.Guid == i_Guid);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                Database?.Dispose();
                Database = null;
                _nodes = null;
            }
        }

        public ProductRemote GetProduct(string i_Name)
        {
            lock(_lock)
            {
                // Matches names case-insensitively with the invariant culture and takes the first
                // match, or returns null when none matches.
                var node = Nodes.TraverseNodes(i_X => i_X.Name.Equals(i_Name, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

                return node != null ? ProductRemote.ProductRemoteFromNode(node) : null;
            }
        }

        /// <summary>
        /// Method to iterate through all child-parent relationships and create an inverted graph
        /// </summary>
        /// <param name="i_ParentNode">The default value is null, generally for the root product</param>
        private static void PopulateParents(IList<Node> i_Nodes, Node i_ParentNode = null)
        {
            foreach(var node in i_Nodes)
            {
                foreach(var child in node.Children)
                {
                    child._ParentNode = node;
                    // Propagation runs after _ParentNode is set, so each DownloadInfo sees its
                    // node already linked to its parent. Root nodes are never children here, so
                    // their DownloadInfos are not propagated.
                    foreach (var downloadInfo in child.MetaData.DownloadInfos)
                    {
                        downloadInfo.PropagateProperties(child);
                    }
                    

                    PopulateParents(child.Children, child);
                }

                // Set after the child loop. Roots get the default null; deeper nodes are set again
                // to the same parent by the recursive call.
                node._ParentNode = i_ParentNode;
            }
        }
    }
}
