using System;

namespace Ufida.T.EAP.Aop.Imp
{
    /// <summary>
    /// A key of the shared stores: the owning session's id and the key it stored under.
    /// </summary>
    [Serializable]
    public class ShareKey
    {
        private readonly string cuid;
        private readonly object key;

        public ShareKey(string cuid, object key)
        {
            this.cuid = cuid;
            this.key = key;
        }

        public string Cuid { get { return cuid; } }
        public object Key { get { return key; } }

        /// <summary>
        /// The owner of a store entry made now: the session of the call, or this thread outside
        /// a call.
        /// </summary>
        internal static string CurrentOwner()
        {
            Ufida.T.EAP.Aop.Session.UserSession session = Ufida.T.EAP.Aop.Session.SessionManager.getSession();
            return session != null ? session.ID : "thread-" + System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public override bool Equals(object obj)
        {
            ShareKey other = obj as ShareKey;
            return other != null && Equals(cuid, other.cuid) && Equals(key, other.key);
        }

        public override int GetHashCode()
        {
            return (cuid == null ? 0 : cuid.GetHashCode()) ^ (key == null ? 0 : key.GetHashCode());
        }
    }
}
