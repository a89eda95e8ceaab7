/*
 * A serializable record of one lock: the locked key, its holder as a LoginUser, and the state of
 * the holder's session and connection.
 */
using System;
using Ufida.T.EAP.Interface.login;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A record lock and its holder.
    /// </summary>
    [Serializable]
    public class LockObj
    {
        private string cuid;
        private object key;
        private LoginUser user;
        private bool sessionTimeOut;
        private string ip;
        /// <summary>
        /// Starts true, while sessionTimeOut starts false, so a new record reads as connected and
        /// not timed out.
        /// </summary>
        private bool conned = true;

        public string Cuid { get { return cuid; } set { cuid = value; } }
        public object Key { get { return key; } set { key = value; } }
        public LoginUser User { get { return user; } set { user = value; } }
        public bool SessionTimeOut { get { return sessionTimeOut; } set { sessionTimeOut = value; } }
        public string Ip { get { return ip; } set { ip = value; } }
        public bool Conned { get { return conned; } set { conned = value; } }
    }
}
