/*
 * Holds the URL setting used for a SignalR connection.
 */
namespace JalneLia.Models
{
    public class SignalRConfiguration
    {
        public string SignalRUrl { get; set; }
    }
}
