// Stand-in for the product's catalog server (not available here; this is not it): builds the catalog a client
// refreshes from (the catalog JSON and the LiteDB node database) out of a JSON description.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JalneLia.DAL.LightDb;
using JalneLia.DAL.Models;
using JalneLia.DAL.Services;
using JalneLia.Models;
using Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CatalogServer
{
    /// <summary>
    /// Description: { "CatalogFile": "UpdaterCatalog.json", "Products": [node] }; node: { "Name", "Guid" (default: from
    /// the name), "Properties": { key: "text" | { "Type": type name, "Value": JSON } }, "AccessKeys": [plain; stored
    /// encrypted], "Downloads": [DownloadInfo fields + "File": installer relative to the description], "Children": [node] }.
    /// </summary>
    public static class CatalogBuilder
    {
        /// <summary>
        /// Writes the catalog JSON (File "stem.yyyyMMddHHmmssfff.db", Server = i_Server, the URL or folder clients fetch
        /// from), the database and the installers into i_OutputFolder; returns the JSON's path. "File" sets RemoteLocation
        /// (unless given); a present file is copied and sets RemoteSize and Checksum (CRCService), else they stay as given.
        /// </summary>
        public static async Task<string> BuildAsync(string i_DescriptionFile, string i_OutputFolder, string i_Server, DateTime? i_Timestamp = null)
        {
            var description = JObject.Parse(File.ReadAllText(i_DescriptionFile));
            var source = Path.GetDirectoryName(Path.GetFullPath(i_DescriptionFile));
            var timestamp = i_Timestamp ?? DateTime.Now;
            var catalogFile = (string)description["CatalogFile"] ?? "UpdaterCatalog.json";
            var settings = new DefaultCatalogSettings
            {
                File = Path.GetFileNameWithoutExtension(catalogFile) + "." + timestamp.ToString("yyyyMMddHHmmssfff") + ".db",
                Server = i_Server
            };
            var server = new Uri(i_Server.TrimEnd('/', '\\') + "/");
            Directory.CreateDirectory(i_OutputFolder);

            var products = new List<Node>();
            foreach (JObject product in description["Products"] ?? new JArray())
            {
                products.Add(await ToNodeAsync(product, source, i_OutputFolder, server, timestamp));
            }

            var databaseFile = Path.Combine(i_OutputFolder, settings.File);
            File.Delete(databaseFile);
            var database = new LiteDbDataAccessLayer();
            try
            {
                database.Initialize(databaseFile);
                products.ForEach(i_X => database.Create(i_X));
            }
            finally
            {
                database.Dispose();
            }

            var catalogPath = Path.Combine(i_OutputFolder, catalogFile);
            File.WriteAllText(catalogPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            return catalogPath;
        }

        private static async Task<Node> ToNodeAsync(JObject i_Json, string i_Source, string i_Output, Uri i_Server, DateTime i_Timestamp)
        {
            var name = (string)i_Json["Name"];
            var node = new Node
            {
                Name = name,
                Guid = i_Json["Guid"]?.ToObject<Guid>() ?? new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))),
                Properties = ToProperties(i_Json["Properties"]),
                AccessKeys = i_Json["AccessKeys"]?.Select(i_X => Encryption.Encrypt((string)i_X)).ToList()
            };

            foreach (JObject child in i_Json["Children"] ?? new JArray())
            {
                node.Children.Add(await ToNodeAsync(child, i_Source, i_Output, i_Server, i_Timestamp));
            }

            foreach (JObject json in i_Json["Downloads"] ?? new JArray())
            {
                var file = (string)json["File"];
                var properties = json["Properties"];
                json.Remove("File");
                json.Remove("Properties");
                var download = json.ToObject<DownloadInfo>();
                download.Properties = ToProperties(properties);
                download.RemoteDate ??= i_Timestamp.ToString();
                if (file != null)
                {
                    download.RemoteLocation ??= new Uri(i_Server, file.Replace('\\', '/')).AbsoluteUri;
                }

                if (file != null && File.Exists(Path.Combine(i_Source, file)))
                {
                    var target = Path.Combine(i_Output, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(i_Source, file), target, true);
                    download.RemoteSize = new FileInfo(target).Length;
                    download.Checksum = await CRCService.GetCRCAsync(target);
                }

                node.MetaData.DownloadInfos.Add(download);
            }

            return node;
        }

        private static Dictionary<string, PropertyValue> ToProperties(JToken i_Json)
        {
            return (i_Json as JObject)?.Properties().ToDictionary(i_X => i_X.Name, i_X => i_X.Value is JObject typed
                       ? new PropertyValue { Type = Type.GetType((string)typed["Type"], true), Value = typed["Value"].ToString(Formatting.None) }
                       : new PropertyValue { Value = (string)i_X.Value })
                   ?? new Dictionary<string, PropertyValue>();
        }
    }
}
