/*
 * Holds the WebSocket URL setting as one settable string.
 */
namespace JalneLia.Models
{
    public class WebSocketConfiguration
    {
        public string WebSocketUrl { get; set; }
    }
}
