namespace JalneLia.Models
{
   /// <summary>
   /// Holds the proxy username and password as plain strings.
   /// </summary>
   public class ProxyCredentials
   {
      public string Username { get; set; }
      public string Password { get; set; }
   }
}
