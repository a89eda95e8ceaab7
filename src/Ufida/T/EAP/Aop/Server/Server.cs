using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Ufida.T.EAP.Aop.Handler;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Scheduling;
using Ufida.T.EAP.Services;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// The server's start, and the opening and closing of its clients' sessions.
    /// </summary>
    public static class Server
    {
        private static readonly ILog log = LogManager.GetLogger("EAPServer");

        /// <summary>
        /// Runs the scheduled services again after each of their periods.
        /// </summary>
        private static readonly Scheduler scheduler = new Scheduler();

        /// <summary>
        /// Starts the server on the root folder that holds config/ and files/.
        /// </summary>
        public static void Start(string root)
        {
            Constants.RootPath = root;
            Directory.CreateDirectory(Constants.getAbsolutePath("/files/"));
            DBConnectionFactory.loadDBInfos(Constants.getAbsolutePath("/config/DataBaseConfig.xml"));
            foreach (string dsName in DBConnectionFactory.DBInfos.Keys)
                installSchema(DBSessionFactory.getDBSession(dsName));
            startSchedulingService(new DBRestoreSchedulingService(), TimeSpan.FromMinutes(5));
            startSchedulingService(new BirthEmailRemindSchedulingService(), TimeSpan.FromDays(1));
            startSchedulingService(new RemindSchedulingService(), TimeSpan.FromMinutes(1));
            startSchedulingService(new SmsSchedulingService(), TimeSpan.FromMinutes(1));
            log.Info("服务器启动: " + Constants.RootPath);
        }

        /// <summary>
        /// Runs a scheduled service now, and again on the scheduler's thread after each period.
        /// </summary>
        private static void startSchedulingService(SchedulingUnit service, TimeSpan period)
        {
            try
            {
                service.run();
            }
            catch (Exception e)
            {
                log.Warn(service.GetType().Name + ".run: " + e);
            }
            scheduler.add(service, DateTime.Now + period, period);
        }

        /// <summary>
        /// Gives a database that has no tables the schema and its seed data, one batch between
        /// GO lines at a time.
        /// </summary>
        private static void installSchema(DBSession db)
        {
            try
            {
                if ((int)((IList)db.find("select count(*) from sysobjects where xtype='U'")[0])[0] > 0)
                    return;
                log.Info("建立数据库: " + db.Info.DbInstance);
                string script;
                using (StreamReader reader = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("schema.sql"), Encoding.UTF8))
                    script = reader.ReadToEnd();
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0)
                        db.execute(batch);
                }
            }
            finally
            {
                db.close();
            }
        }

        /// <summary>
        /// Opens a session for the user with this login id, for a client connected from ip.
        /// </summary>
        public static UserSession Login(string loginID, string ip)
        {
            IList rows;
            DBSessionFactory.enterCall();
            try
            {
                rows = DBSessionFactory.getDBSession().find("select id, loginID, name, language from Sys_LoginUser where loginID = @loginID", "loginID", loginID);
            }
            finally
            {
                DBSessionFactory.exitCall();
            }
            if (rows.Count == 0)
                throw new ServiceError("没有用户" + loginID);
            IList row = (IList)rows[0];
            LoginUser user = new LoginUser();
            user.UserID = (string)row[0];
            user.LoginID = (string)row[1];
            user.UserName = (string)row[2];
            user.Language = (string)row[3];

            UserSession session = SessionManager.createSession();
            session.setAttribute("user", user);
            session.setAttribute("userid", user.UserID);
            session.setAttribute("lang", user.Language == "us_english" ? "_en" : "_cn");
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
