using System.Collections;

namespace Ufida.T.EAP.Aop.Imp
{
    /// <summary>
    /// The server-wide store of single-holder entries (record locks): each entry is owned by
    /// the session that set it, and every session sees it.
    /// </summary>
    public static class GSDCContent
    {
        private static readonly Hashtable values = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Every entry, keyed by ShareKey.
        /// </summary>
        public static Hashtable Values
        {
            get { return values; }
        }

        /// <summary>
        /// The value any session holds under key, or null.
        /// </summary>
        public static object getAttribute(string key)
        {
            lock (values.SyncRoot)
            {
                foreach (DictionaryEntry entry in values)
                {
                    if (key.Equals(((ShareKey)entry.Key).Key))
                        return entry.Value;
                }
            }
            return null;
        }

        public static void setAttributeByOwnerThread(string key, object value)
        {
            values[new ShareKey(ShareKey.CurrentOwner(), key)] = value;
        }

        public static void removeAttributeByOwnerThread(string key)
        {
            values.Remove(new ShareKey(ShareKey.CurrentOwner(), key));
        }
    }
}
