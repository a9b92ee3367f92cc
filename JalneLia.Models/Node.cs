using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using JalneLia.Models.Interfaces;
using LiteDB;
using Models;
using Newtonsoft.Json;

namespace JalneLia.Models
{
    /// <summary>
    /// A catalog tree node (product, package, ...). Stored as one document per root with its
    /// children nested; the parent link is set after loading and never stored.
    /// </summary>
    [DebuggerDisplay("{Id} : {Name}")]
    public class Node : IDataModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public Guid Guid { get; set; }

        public List<Node> Children { get; set; } = new List<Node>();

        /// <summary>
        /// Parent in the loaded tree; null for roots.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public Node _ParentNode;

        public NodeMetaData MetaData { get; set; } = new NodeMetaData();

        /// <summary>
        /// Properties of this node; children and downloads inherit them.
        /// </summary>
        public Dictionary<string, PropertyValue> Properties { get; set; } = new Dictionary<string, PropertyValue>();

        /// <summary>
        /// Encrypted access keys, any one of which opens this node; null or empty means open to everyone.
        /// </summary>
        public List<string> AccessKeys { get; set; }

        /// <summary>
        /// All downloads, newest version first.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public IEnumerable<DownloadInfo> DownloadInfos
        {
            get { return (MetaData?.DownloadInfos ?? new List<DownloadInfo>()).OrderByDescending(i_X => i_X.Version).ToList(); }
        }

        /// <summary>
        /// The downloads the stored access keys open (all of them when the node opens), newest first.
        /// </summary>
        [JsonIgnore, BsonIgnore]
        public IEnumerable<DownloadInfo> AccessibleDownloadInfos
        {
            get { return AccessKeyLocker.AccessKey.CanAccess(this) ? DownloadInfos : new List<DownloadInfo>(); }
        }

        [JsonIgnore, BsonIgnore]
        public DownloadInfo Baseline
        {
            get { return DownloadInfos.FirstOrDefault(i_X => i_X.IsaBaseLine); }
        }

        [JsonIgnore, BsonIgnore]
        public DownloadInfo AccessibleBaseline
        {
            get { return AccessibleDownloadInfos.FirstOrDefault(i_X => i_X.IsaBaseLine); }
        }

        [JsonIgnore, BsonIgnore]
        public bool HasAvailableDownloads
        {
            get { return AccessibleDownloadInfos.Any(); }
        }

        [JsonIgnore, BsonIgnore]
        public bool HasAnyAvailableDownloads
        {
            get { return DownloadInfos.Any(); }
        }

        /// <summary>
        /// The property from this node, else from the nearest ancestor that has it.
        /// </summary>
        public string GetProperty(string i_Name, string i_Default)
        {
            return FindProperty(i_Name)?.Value ?? i_Default;
        }

        /// <summary>
        /// The property of the download first, then of this node and its ancestors.
        /// </summary>
        public string GetProperty(string i_Name, DownloadInfo i_DownloadInfo, string i_Default)
        {
            return GetProperties(i_DownloadInfo).TryGetValue(i_Name, out var value) && value?.Value != null ? value.Value : i_Default;
        }

        /// <summary>
        /// "Name.&lt;culture&gt;" (e.g. ProductName.de-DE), then "Name.&lt;language&gt;" (ProductName.de),
        /// then "Name", each looked up through the ancestors.
        /// </summary>
        public string GetLocalizedProperty(string i_Name, string i_Default)
        {
            var culture = CultureInfo.CurrentUICulture;
            return (FindProperty(i_Name + "." + culture.Name) ?? FindProperty(i_Name + "." + culture.TwoLetterISOLanguageName) ?? FindProperty(i_Name))?.Value ?? i_Default;
        }

        public bool HasProperty(string i_Name)
        {
            return FindProperty(i_Name) != null;
        }

        /// <summary>
        /// True when the property holds a typed JSON value.
        /// </summary>
        public bool HasObjectProperty(string i_Name, DownloadInfo i_DownloadInfo)
        {
            return GetProperties(i_DownloadInfo).TryGetValue(i_Name, out var value) && value?.Type != null && value.Value.IsNotNullOrEmpty();
        }

        /// <summary>
        /// The property's JSON Value deserialized into its Type; i_Default when there is none.
        /// </summary>
        public object GetObjectProperty(string i_Name, DownloadInfo i_DownloadInfo, object i_Default)
        {
            if (!HasObjectProperty(i_Name, i_DownloadInfo))
            {
                return i_Default;
            }

            var property = GetProperties(i_DownloadInfo)[i_Name];
            return JsonConvert.DeserializeObject(property.Value, property.Type);
        }

        /// <summary>
        /// The properties of the root down to this node, overlaid by those of the download.
        /// </summary>
        public IDictionary<string, IPropertyValue> GetProperties(DownloadInfo i_DownloadInfo)
        {
            var result = new Dictionary<string, IPropertyValue>();
            var chain = new List<Node>();
            for (var node = this; node != null; node = node._ParentNode)
            {
                chain.Insert(0, node);
            }

            foreach (var properties in chain.Select(i_X => i_X.Properties).Append(i_DownloadInfo?.Properties).Where(i_X => i_X != null))
            {
                foreach (var property in properties)
                {
                    result[property.Key] = property.Value;
                }
            }

            return result;
        }

        private PropertyValue FindProperty(string i_Name)
        {
            for (var node = this; node != null; node = node._ParentNode)
            {
                if (node.Properties != null && node.Properties.TryGetValue(i_Name, out var value))
                {
                    return value;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Stored data of a node: its downloads.
    /// </summary>
    public class NodeMetaData
    {
        public List<DownloadInfo> DownloadInfos { get; set; } = new List<DownloadInfo>();
    }
}
