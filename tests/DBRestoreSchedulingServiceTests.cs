/*
 * Adds five backup entries through IDbManager, runs the scheduling service twice and cancels one
 * entry. It then waits up to 30 seconds for the log line of the "eap" backup and checks the server
 * log for which entries ran. The entries are deleted before the asserts, so a failing assert
 * leaves none behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Services;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class DBRestoreSchedulingServiceTests
    {
        private readonly ServerFixture server;

        public DBRestoreSchedulingServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void EachEntryRunsItsBackupOnceAtItsTime()
        {
            UserSession s = server.Login("admin");
            DateTime now = DateTime.Now;
            string[][] entries =
            {
                // Times are written to the second: +3 s is at least 2 s ahead.
                new[] { "s1", "eap", At(now.AddSeconds(4)) },
                new[] { "s2", "unknown", At(now.AddSeconds(3)) },
                new[] { "s3", "cancelled", At(now.AddSeconds(3)) },
                new[] { "s4", "past", At(now.AddDays(-1)) },
                new[] { "s5", "notime", "" },
            };
            foreach (string[] e in entries)
                server.Call(s, "IDbManager.AddDbBackupInfo", DbManagerServiceTests.Entry(e[0], e[0], e[1], e[2]));

            DBRestoreSchedulingService service = new DBRestoreSchedulingService();
            // Two runs still give one "eap" run in the log.
            service.run();
            service.run();
            service.cancelTask("s3");

            // The log line written when the eap entry's backup has run; s2 and s3 were timed a
            // second earlier.
            string done = "DBBackupSchedulingService Run() Error, DbBackUpError ,DB Name:eap";
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 100 ms; on timeout the asserts run anyway and fail.
            while (!Log().Contains(done) && waited.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            string log = Log();
            foreach (string[] e in entries)
                server.Call(s, "IDbManager.DelDbBackupInfo", e[0]);

            Assert.Contains("[SQL-DMO]", log);
            Assert.Equal(1, Count(log, "Run():[eap "));
            Assert.Contains("Run():[unknown ", log);
            // The entry for an unknown database runs and logs a NullReferenceException.
            Assert.Contains("DBRemindTask.run: System.NullReferenceException", log);
            Assert.DoesNotContain("Run():[cancelled ", log);
            Assert.DoesNotContain("Run():[past ", log);
            Assert.DoesNotContain("Run():[notime ", log);
        }

        private static string At(DateTime time)
        {
            // The schedule text holds the date as yyyy-MM-dd and the current culture's long time,
            // which is accurate to the second.
            return "0|" + time.ToString("yyyy-MM-dd") + " " + time.ToLongTimeString() + "||";
        }

        private string Log()
        {
            // FileShare.ReadWrite lets the log be read while the server holds it open for writing.
            using (FileStream file = new FileStream(Path.Combine(server.Root, "log/server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(file).ReadToEnd();
        }

        private static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences by removed length: two "ab" in a 10-character
            // text leave 6 characters, and (10 − 6) / 2 = 2.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }
    }
}
