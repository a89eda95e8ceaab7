using System;

namespace Ufida.T.EAP.ErrorInfo
{
    /// <summary>
    /// A statement the database refused, or a catalogue entry for such errors.
    /// </summary>
    [Serializable]
    public class DatabaseError : BaseError
    {
        public DatabaseError(string owner, string key, string title, string messageFormat)
            : base(0, title, key, messageFormat, owner)
        {
        }

        public DatabaseError(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
