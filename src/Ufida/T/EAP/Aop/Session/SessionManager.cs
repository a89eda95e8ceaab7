using System;
using System.Collections;

namespace Ufida.T.EAP.Aop.Session
{
    /// <summary>
    /// Keeps the open sessions, and the session of the call running on this thread.
    /// </summary>
    public static class SessionManager
    {
        /// <summary>
        /// A session idle for longer than this has timed out.
        /// </summary>
        public static TimeSpan Timeout = TimeSpan.FromMinutes(30);

        private static readonly Hashtable sessions = Hashtable.Synchronized(new Hashtable());

        [ThreadStatic]
        private static UserSession current;

        public static UserSession createSession()
        {
            UserSession session = new UserSession(Guid.NewGuid().ToString("N"));
            sessions[session.ID] = session;
            return session;
        }

        public static void removeSession(string cuid)
        {
            sessions.Remove(cuid);
        }

        /// <summary>
        /// The session of the call on this thread, or null outside a call.
        /// </summary>
        public static UserSession getSession()
        {
            return current;
        }

        public static UserSession getSession(string cuid)
        {
            return (UserSession)sessions[cuid];
        }

        public static ICollection getSessions()
        {
            lock (sessions.SyncRoot)
            {
                return new ArrayList(sessions.Values);
            }
        }

        /// <summary>
        /// Binds the session to this thread for the length of a call; null unbinds it.
        /// </summary>
        public static void bind(UserSession session)
        {
            current = session;
        }

        /// <summary>
        /// True when the session is gone or has been idle past the timeout.
        /// </summary>
        public static bool IsDirtySessionID(string cuid)
        {
            UserSession session = getSession(cuid);
            return session == null || DateTime.Now - session.LastAccess > Timeout;
        }
    }
}
