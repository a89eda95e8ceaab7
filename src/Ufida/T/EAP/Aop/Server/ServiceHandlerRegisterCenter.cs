/*
 * Keeps each session id's client connection: Server.Login registers one per new session, and
 * Server.Disconnect looks it up to mark it kicked.
 */
using System.Collections;
using Ufida.T.EAP.Aop.Handler;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// The connection of each session's client, by session id.
    /// </summary>
    public static class ServiceHandlerRegisterCenter
    {
        private static readonly Hashtable handlers = Hashtable.Synchronized(new Hashtable());

        public static void register(string cuid, ServiceHandler handler)
        {
            // Registering again under the same id replaces the earlier handler.
            handlers[cuid] = handler;
        }

        public static ServiceHandler getHandler(string cuid)
        {
            // Null for an id never registered, so Disconnect then changes nothing.
            return (ServiceHandler)handlers[cuid];
        }
    }
}
