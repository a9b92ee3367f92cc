using System;

namespace JalneLia.DAL.Helpers
{
    /// <summary>
    /// A web download failed; the inner exception is the transport's root error, whose message this one repeats.
    /// </summary>
    public class WebClientDownloadException : Exception
    {
        public WebClientDownloadException(Exception i_InnerException) : base(i_InnerException.Message, i_InnerException)
        {
        }
    }
}
