using System;

namespace JalneLia.DAL.Helpers
{
    /// <summary>
    /// A file name or command line from the catalog holds characters that could run something other
    /// than the named program.
    /// </summary>
    public class IllegalCharacterException : Exception
    {
        public IllegalCharacterException(string i_Message) : base(i_Message)
        {
        }
    }
}
