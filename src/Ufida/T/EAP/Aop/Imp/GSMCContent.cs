using System.Collections;

namespace Ufida.T.EAP.Aop.Imp
{
    /// <summary>
    /// The server-wide store of entries that many sessions hold under one key (optimistic
    /// locks): one value per session and key.
    /// </summary>
    public static class GSMCContent
    {
        private static readonly Hashtable values = Hashtable.Synchronized(new Hashtable());

        public static void setAttribute(string key, object value)
        {
            values[new ShareKey(ShareKey.CurrentOwner(), key)] = value;
        }

        public static object getAttributeByOwnerThread(string key)
        {
            return values[new ShareKey(ShareKey.CurrentOwner(), key)];
        }

        public static void removeAttributeByOwnerThread(string key)
        {
            values.Remove(new ShareKey(ShareKey.CurrentOwner(), key));
        }

        /// <summary>
        /// A new list of every session's value under key.
        /// </summary>
        public static IList getAttributeByUserKey(string key)
        {
            ArrayList list = new ArrayList();
            lock (values.SyncRoot)
            {
                foreach (DictionaryEntry entry in values)
                {
                    if (key.Equals(((ShareKey)entry.Key).Key))
                        list.Add(entry.Value);
                }
            }
            return list;
        }

        /// <summary>
        /// Drops the entries that hold this very value.
        /// </summary>
        public static void clearKeyAndValueByUserValue(object value)
        {
            lock (values.SyncRoot)
            {
                ArrayList keys = new ArrayList();
                foreach (DictionaryEntry entry in values)
                {
                    if (ReferenceEquals(entry.Value, value))
                        keys.Add(entry.Key);
                }
                foreach (object key in keys)
                    values.Remove(key);
            }
        }
    }
}
