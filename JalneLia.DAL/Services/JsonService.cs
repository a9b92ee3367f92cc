using System.IO;
using JalneLia.Models.Interfaces;
using Newtonsoft.Json;

namespace JalneLia.DAL.Services
{
    public static class JsonService
    {
        /// <summary>
        /// The file's JSON as a T; null for an empty file, JsonException for text that is not JSON.
        /// </summary>
        public static T Deserialize<T>(string i_FileName)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(i_FileName));
        }

        /// <summary>
        /// The JSON of the file fetched to i_File.LocalLocation.
        /// </summary>
        public static T Deserialize<T>(IRemoteFile i_File)
        {
            return Deserialize<T>(i_File.LocalLocation);
        }
    }
}
