/*
 * Models one XML-serialized update entry: a version string and the name of its remote download
 * info file. Version parses the string on every read. Validate returns a list of problems, which
 * is empty when the entry is usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace JalneLia.Models
{
    [DebuggerDisplay("{StringVersion} : {RemoteDownloadInfoFilename}")]
    public class Update
    {
        [XmlElement]
        public string RemoteDownloadInfoFilename { get; set; }        

        [XmlElement("Version")]
        public string StringVersion { get; set; }
        public Version Version => Version.Parse(StringVersion);

        public string ToString(int d) => $"{d.ToSpaces(1)}{StringVersion} : {RemoteDownloadInfoFilename}";

        public IEnumerable<string > Validate()
        {
            var l_ValidationList = new List<string>();
            if(RemoteDownloadInfoFilename.IsNullOrEmpty()) l_ValidationList.Add("No RemoteDownloadInfoFilename set");
            if(StringVersion.IsNullOrEmpty()) l_ValidationList.Add("No StringVersion set");
            // A null or empty version also fails parsing here and adds a second message. The
            // string 0.0 parses but is rejected because it equals new Version().
            if(!Version.TryParse(StringVersion, out var l_Version) || l_Version == new Version()) l_ValidationList.Add($"{StringVersion} not a valid version");
            return l_ValidationList;
        }


    }
}
