/*
 * Drives the reminder scheduler against the shared test server. One test seeds activities for a
 * logged-in employee and waits for reminder broadcasts on that user's session. The other registers
 * an extra data source whose database has no activity tables and looks for the warning in the
 * server log. Each test removes the rows and data sources it adds in finally blocks, so the shared
 * database stays usable by the other test classes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ufida.T.CRM.ValueObject.Common;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Services;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class RemindSchedulingServiceTests
    {
        private readonly ServerFixture server;

        public RemindSchedulingServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// With a reminder one minute ahead, an activity starting in a minute is due now, and
        /// one that started a minute ago is due again a minute after its start.
        /// </summary>
        [Fact]
        public void ActivitiesDueForAReminderReachTheSessionsOfTheirEmployees()
        {
            // The second login gives a session that must receive none of the reminders.
            UserSession employee = server.Login("remindee");
            UserSession other = server.Login("bystander");
            string userid = (string)employee.getAttribute("userid");
            // The employee row reuses the login's user id, which is what ties the activities below
            // to this session.
            server.Execute("insert into CRM_Employee(id, name) values ('" + userid + "', N'张伟')");
            // a1 starts 62 seconds from now with status N; a2 started 58 seconds ago with a NULL
            // status; a3 is like a1 but has status Y and must never produce a reminder.
            AddActivity("a1", "拜访客户", DateTime.Now.AddSeconds(62), "N", userid);
            AddActivity("a2", "电话回访", DateTime.Now.AddSeconds(-58), null, userid);
            // Never updated: its NULL columns keep no reminder from going out.
            server.Execute("update CRM_Activity set Updated=null, UpdatedBy=null where id='a2'");
            AddActivity("a3", "已完成的拜访", DateTime.Now.AddSeconds(62), "Y", userid);
            // Drains messages queued before the run, so only this run's broadcasts are counted.
            employee.takeMessages();
            other.takeMessages();
            ArrayList reached = new ArrayList();
            try
            {
                new RemindSchedulingService().run();
                Stopwatch waited = Stopwatch.StartNew();
                // Polls every 100 ms until two messages have arrived or 20 seconds pass; a2, which
                // started 58 seconds ago, falls due about 2 seconds after the run.
                while (reached.Count < 2 && waited.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Thread.Sleep(100);
                    reached.AddRange(employee.takeMessages());
                }
                // A further half second catches late or repeated broadcasts, which is why the
                // names are compared after Distinct.
                Thread.Sleep(500);
                reached.AddRange(employee.takeMessages());
            }
            finally
            {
                // Link rows are deleted before the activities they name, and the employee last.
                server.Execute("delete from CRM_ActivityEmployee where idActivity in ('a1','a2','a3')");
                server.Execute("delete from CRM_Activity where id in ('a1','a2','a3')");
                server.Execute("delete from CRM_Employee where id='" + userid + "'");
            }

            Assert.All(reached.Cast<BroadCastMessage>(), m => Assert.Equal("remindservice", m.EventName));
            // Ordinal order puts 拜访客户 first, because its first character has the lower UTF-16
            // code.
            Assert.Equal(new[] { "拜访客户", "电话回访" }, reached.Cast<BroadCastMessage>().Select(m => (string)m.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("a1", ((ActivityVO)reached.Cast<BroadCastMessage>().First(m => (string)m.Name == "拜访客户").Data).ID);
            Assert.Empty(other.takeMessages());
        }

        /// <summary>
        /// A data source whose database holds no activity tables can't be read: that is logged.
        /// </summary>
        [Fact]
        public void ADatabaseWhoseRemindersCannotBeReadIsLogged()
        {
            DBInfo eap = (DBInfo)DBConnectionFactory.DBInfos["eap"];
            // The extra source copies the eap connection settings and points at a new database
            // named after the test database, so the name is unique to this run.
            DBInfo empty = new DBInfo { DataSource = "empty", DbType = eap.DbType, DbServer = eap.DbServer, DbInstance = server.Database + "_empty", User = eap.User, Password = eap.Password };
            server.Execute("create database " + empty.DbInstance);
            DBConnectionFactory.DBInfos.Add(empty.DataSource, empty);
            try
            {
                new RemindSchedulingService().run();
            }
            finally
            {
                // The source is unregistered before its database is dropped, so later scheduler
                // runs don't reach a missing database.
                DBConnectionFactory.DBInfos.Remove(empty.DataSource);
                server.Execute("drop database " + empty.DbInstance);
            }

            // ReadWrite sharing lets the file open even while another handle has it open for
            // writing.
            using (FileStream file = new FileStream(Path.Combine(server.Root, "log/server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Assert.Contains("WARN [提醒调度服务] Table '" + empty.DbInstance + ".crm_activity' doesn't exist", new StreamReader(file).ReadToEnd());
        }

        private void AddActivity(string id, string name, DateTime start, string status, string userid)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            server.Execute("insert into CRM_Activity values ('" + id + "', N'" + name + "', null, 'Visit', '" + start.ToString("yyyy-MM-dd") + "', '"
                + start.ToString("HH:mm:ss") + "', '1', '" + start.ToString("yyyy-MM-dd") + "', '23:59:00', N'公司', 'High', 1, '01-1', 0, N'', "
                + (status == null ? "null" : "'" + status + "'") + ", 'Once', null, 0, 0, '" + id + "', '" + now + "', '" + userid + "', '" + now + "', '" + userid + "', null)");
            server.Execute("insert into CRM_ActivityEmployee(idActivity, idEmployee) values ('" + id + "', '" + userid + "')");
        }
    }
}
