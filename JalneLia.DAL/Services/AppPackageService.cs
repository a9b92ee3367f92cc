using System.Linq;
using JalneLia.DAL.Interfaces;
using JalneLia.Models;

namespace JalneLia.DAL.Services
{
    public class AppPackageService
    {
        /// <summary>
        /// The products the keys unlock (updater.GetAllProducts), each with one package per package
        /// node: a node below the product root that the keys open and that has downloads. Packages are
        /// built by ProductRemote.AddPackage (identity = node name, DbNode, installed state detected
        /// from the node's properties). InstalledApps starts empty; GetUpdates fills it.
        /// </summary>
        public AppPackageCatalog Generate(IUpdater i_Updater, AccessKeyLocker i_Keys)
        {
            var catalog = new AppPackageCatalog();
            var roots = i_Updater.GetAllNodes().ToList();
            foreach (var product in i_Updater.GetAllProducts(i_Keys))
            {
                var productNode = roots.FirstOrDefault(i_X => i_X.Id == product.Id && i_X.Name == product.Name);
                if (productNode != null)
                {
                    foreach (var node in productNode.Children.TraverseNodes(i_Keys.CanAccess).Where(i_X => i_X.HasAnyAvailableDownloads))
                    {
                        product.AddPackage(node);
                    }
                }

                catalog.Apps.Add(product);
            }

            return catalog;
        }
    }
}
