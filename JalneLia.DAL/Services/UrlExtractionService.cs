using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JalneLia.DAL.Interfaces;
using JalneLia.Models;

namespace JalneLia.DAL.Services
{
    /// <summary>
    /// One URL found in the catalog: the product it belongs to, the download version it came with
    /// (empty for node properties), where it was found (the property name, or "Download") and its host.
    /// </summary>
    public class CatalogUrl
    {
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string UrlType { get; set; }
        public string Url { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>
    /// Collects the URLs a catalog holds, for auditing which servers the updater and its products reach.
    /// </summary>
    public static class UrlExtractionService
    {
        private static readonly Regex UrlPattern = new Regex(@"\b(?:https?|ftp)://[^\s""'<>]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Every http/https/ftp URL in the nodes the keys open (their property values, the download
        /// locations and the download properties that are the download's own, not inherited), query
        /// and fragment stripped, each row once. The product is the name of the node's root. A null
        /// updater (no catalog loaded) gives an empty list.
        /// </summary>
        public static List<CatalogUrl> ExtractUrls(IUpdater i_Updater, AccessKeyLocker i_AccessKeys)
        {
            var result = new List<CatalogUrl>();
            if (i_Updater == null)
            {
                return result;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in i_Updater.GetAllNodes().TraverseNodes(i_AccessKeys.CanAccess))
            {
                var root = node;
                while (root._ParentNode != null)
                {
                    root = root._ParentNode;
                }

                var product = root.GetLocalizedProperty("ProductName", root.Name);
                foreach (var property in node.Properties)
                {
                    Add(result, seen, product, string.Empty, property.Key, property.Value?.Value);
                }

                var inherited = node.GetProperties(null);
                foreach (var download in node.MetaData.DownloadInfos)
                {
                    Add(result, seen, product, download.RemoteVersion, "Download", download.RemoteLocation);
                    foreach (var property in download.Properties)
                    {
                        if (inherited.TryGetValue(property.Key, out var parentValue) && parentValue?.Value == property.Value?.Value)
                        {
                            continue;
                        }

                        Add(result, seen, product, download.RemoteVersion, property.Key, property.Value?.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The URL without its query ("?...") and fragment ("#..."), which may carry tokens.
        /// </summary>
        public static string StripQuery(string i_Url)
        {
            if (string.IsNullOrEmpty(i_Url))
            {
                return i_Url;
            }

            var end = i_Url.IndexOfAny(new[] { '?', '#' });
            return end < 0 ? i_Url : i_Url.Substring(0, end);
        }

        private static void Add(List<CatalogUrl> i_Result, HashSet<string> i_Seen, string i_Product, string i_Version, string i_Type, string i_Text)
        {
            if (string.IsNullOrEmpty(i_Text))
            {
                return;
            }

            foreach (Match match in UrlPattern.Matches(i_Text))
            {
                var url = StripQuery(match.Value.TrimEnd('.', ',', ';', ':', ')', ']', '}'));
                var domain = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
                if (i_Seen.Add(string.Join("\n", i_Product, i_Version, i_Type, url)))
                {
                    i_Result.Add(new CatalogUrl { ProductName = i_Product, Version = i_Version ?? string.Empty, UrlType = i_Type, Url = url, Domain = domain });
                }
            }
        }
    }
}
