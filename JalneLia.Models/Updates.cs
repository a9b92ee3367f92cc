/*
 * Models an obsolete XML Updates document: a baseline version, the baseline's info file name and a
 * list of Update entries. ToString renders them as indented text, with the entries one level
 * deeper. BaseLineFullVersion finds the baseline's version string. Validate checks the attributes
 * and the entries, and that each referenced info file exists under a given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace JalneLia.Models
{
    [XmlRoot("Updates")]
    [Obsolete]    
    public class Updates
    {
        [XmlAttribute]
        public string BaseLineVersion { get; set; }
        [XmlAttribute]
        public string BaseLineInfoFilename { get; set; }

        [XmlElement]
        public List<Update> Update { get; set; }

        public string ToString(int d)

        {
            var l_StringBuilder = new StringBuilder();
            l_StringBuilder.AppendLine($"{d.ToSpaces(1)}BaseLineVersion : {BaseLineVersion}");
            foreach (var l_Update in Update)
            {
                l_StringBuilder.AppendLine($"{d.ToSpaces(1)}{l_Update.ToString(d+1)}");

            }

            return l_StringBuilder.ToString();
        }

        public string BaseLineFullVersion()
        {
            // Without a baseline file name, the first entry's version is used. Otherwise it is the
            // version of the entry with that exact, case-sensitive file name, or null if none
            // matches.
            if (BaseLineInfoFilename.IsNullOrEmpty())
            {
                return Update.FirstOrDefault()?.StringVersion;
            }

            return Update.FirstOrDefault(x => x.RemoteDownloadInfoFilename == BaseLineInfoFilename)?.StringVersion;
        }

        public List<string> Validate(string i_Path)
        {
            var l_ValidationList = new List<string>();
            if (BaseLineVersion.IsNullOrEmpty()) l_ValidationList.Add("No baselineVersion set");
            if (BaseLineInfoFilename.IsNullOrEmpty())
            {
                l_ValidationList.Add("No BaseLineInfoFilename set");
            }
            else
            {
                // Paths are built by joining the folder and the file name with a backslash.
                if(!File.Exists($"{i_Path}\\{BaseLineInfoFilename}")) l_ValidationList.Add($"Baseline: ({i_Path}\\{BaseLineInfoFilename}) info file does not exist");
            }

            // Problems are collected rather than stopping at the first, so an empty list means the
            // document passed every check.
            if (Update.Any() == false) l_ValidationList.Add("No updates listed. Should have at least one");
            foreach (var l_Update in Update)
            {
                l_ValidationList.AddRange(l_Update.Validate());
                // Each entry adds its own validation messages, plus one more if its info file is
                // missing.
                if (!File.Exists($"{i_Path}\\{l_Update.RemoteDownloadInfoFilename}")) l_ValidationList.Add($"{i_Path}\\{l_Update.RemoteDownloadInfoFilename} does not exist");
           }


            return l_ValidationList;
        }
    }

}
