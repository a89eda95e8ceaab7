using System;
using System.IO;
using Ufida.T.EAP.Aop.Server;
using Ufida.T.EAP.Aop.Session;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the server once for all tests, on a root folder of its own made from the
    /// checkout's server/ folder.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Root;

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "eaptest-" + Guid.NewGuid().ToString("N"));
            string checkout = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            CopyDirectory(Path.Combine(checkout, "server/config"), Path.Combine(Root, "config"));
            Server.Start(Root);
        }

        public UserSession Login(string loginID)
        {
            return Server.Login(loginID, "127.0.0.1");
        }

        /// <summary>
        /// Calls "Interface.method" as the session's client does.
        /// </summary>
        public object Call(UserSession session, string call, params object[] args)
        {
            int dot = call.LastIndexOf('.');
            return ServiceHost.Invoke(session, call.Substring(0, dot), call.Substring(dot + 1), args);
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from))
                return;
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
