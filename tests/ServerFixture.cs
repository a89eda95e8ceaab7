using System;
using System.Collections;
using System.IO;
using System.Text;
using Ufida.T.EAP.Aop.Server;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the server once for all tests, on a root folder of its own made from the
    /// checkout's server/ folder, and on a fresh database that the start gives the schema.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Root;
        public readonly string Database = "eaptest_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public ServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "eaptest-" + Guid.NewGuid().ToString("N"));
            string checkout = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            CopyDirectory(Path.Combine(checkout, "server/config"), Path.Combine(Root, "config"));
            string config = Path.Combine(Root, "config/DataBaseConfig.xml");
            Encoding gb2312 = Encoding.GetEncoding("GB2312");
            File.WriteAllText(config, File.ReadAllText(config, gb2312).Replace("<instance>eap</instance>", "<instance>" + Database + "</instance>"), gb2312);
            Server.Start(Root);
        }

        /// <summary>
        /// Logs in as the user, who is added to Sys_LoginUser first if need be.
        /// </summary>
        public UserSession Login(string loginID)
        {
            if (Query("select id from Sys_LoginUser where loginID='" + loginID + "'").Count == 0)
                Execute("insert into Sys_LoginUser(id, loginID, name, language) values ('" + Guid.NewGuid() + "', '" + loginID + "', '" + loginID + "', N'简体中文')");
            return Server.Login(loginID, "127.0.0.1");
        }

        /// <summary>
        /// Reads the test database directly, to see what a call left there.
        /// </summary>
        public IList Query(string sql)
        {
            return Db(db => db.find(sql));
        }

        public void Execute(string sql)
        {
            Db(db => db.execute(sql));
        }

        private T Db<T>(Func<DBSession, T> work)
        {
            DBSession db = DBSessionFactory.getDBSession();
            try
            {
                return work(db);
            }
            finally
            {
                db.close();
            }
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
            Execute("drop database " + Database);
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
