using System.IO;
using System.IO.Hashing;
using System.Threading.Tasks;

namespace JalneLia.DAL.Services
{
    public static class CRCService
    {
        /// <summary>
        /// The CRC-32 (IEEE 802.3, as in zip) of the file's bytes as 8 upper-case hex digits, e.g.
        /// "CBF43926" for the ASCII text "123456789". A catalog's DownloadInfo.Checksum is written in
        /// this form ("NONE" skips the check).
        /// </summary>
        public static async Task<string> GetCRCAsync(string i_FileName)
        {
            var crc = new Crc32();
            using (var stream = new FileStream(i_FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                await crc.AppendAsync(stream);
            }

            return crc.GetCurrentHashAsUInt32().ToString("X8");
        }
    }
}
