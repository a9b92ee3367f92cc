/*
 * Pairs a remote checksum string with a long remote size value.
 */
namespace JalneLia.Models
{
   public class Checksum
   {
      public string RemoteChecksum { get; set; }

      public long RemoteSize { get; set; }
   }
}
