using System.IO;
using Ufida.T.EAP.Aop.Handler;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// The server's start, and the opening and closing of its clients' sessions.
    /// </summary>
    public static class Server
    {
        private static readonly ILog log = LogManager.GetLogger("EAPServer");

        /// <summary>
        /// Starts the server on the root folder that holds config/ and files/.
        /// </summary>
        public static void Start(string root)
        {
            Constants.RootPath = root;
            Directory.CreateDirectory(Constants.getAbsolutePath("/files/"));
            log.Info("服务器启动: " + Constants.RootPath);
        }

        /// <summary>
        /// Opens a session for the user with this login id, for a client connected from ip.
        /// </summary>
        public static UserSession Login(string loginID, string ip)
        {
            LoginUser user = new LoginUser();
            user.LoginID = loginID;
            user.UserID = loginID;
            user.UserName = loginID;

            UserSession session = SessionManager.createSession();
            session.setAttribute("user", user);
            session.setAttribute("userid", user.UserID);
            session.setAttribute("lang", "");
            session.setAttribute("admin", loginID == "admin");
            ServiceHandlerRegisterCenter.register(session.ID, new ServiceHandler(ip));
            log.Info("登录: " + loginID + " " + session.ID);
            return session;
        }

        /// <summary>
        /// The client's connection is gone; its session and what it holds stay.
        /// </summary>
        public static void Disconnect(UserSession session)
        {
            ServiceHandler handler = ServiceHandlerRegisterCenter.getHandler(session.ID);
            if (handler != null)
                handler.Kicked = true;
        }
    }
}
