using System;
using System.Collections;

namespace Ufida.T.EAP.Aop.Session
{
    /// <summary>
    /// One client's session: its attributes ("user", "userid", "lang", "admin", and what the
    /// services keep there), and the broadcasts that reached it and the client has not read yet.
    /// </summary>
    [Serializable]
    public class UserSession
    {
        private readonly string id;
        private readonly Hashtable attributes = Hashtable.Synchronized(new Hashtable());
        private readonly ArrayList messages = ArrayList.Synchronized(new ArrayList());
        private DateTime lastAccess = DateTime.Now;

        public UserSession(string id)
        {
            this.id = id;
        }

        public string ID
        {
            get { return id; }
        }

        public DateTime LastAccess
        {
            get { return lastAccess; }
        }

        public object this[string name]
        {
            get { return getAttribute(name); }
            set { setAttribute(name, value); }
        }

        public object getAttribute(string name)
        {
            return attributes[name];
        }

        public void setAttribute(string name, object value)
        {
            attributes[name] = value;
        }

        public void removeAttribute(string name)
        {
            attributes.Remove(name);
        }

        public void touch()
        {
            lastAccess = DateTime.Now;
        }

        public void addMessage(object message)
        {
            messages.Add(message);
        }

        /// <summary>
        /// Hands the waiting broadcasts to the client and forgets them.
        /// </summary>
        public IList takeMessages()
        {
            lock (messages.SyncRoot)
            {
                ArrayList taken = new ArrayList(messages);
                messages.Clear();
                return taken;
            }
        }
    }
}
