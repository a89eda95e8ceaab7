/*
 * Runs the birthday greeting job against a local mail peer. Each test points the CRM parameters at
 * the peer and inserts contacts, then runs the job once. A finally block restores the parameters
 * and deletes the contacts before any assertion on the mails the peer caught. Body decodes a
 * mail's last line. AddContact stores every birthday in the year 2000, so only month and day take
 * part.
 */
using System;
using System.Linq;
using System.Text;
using Ufida.T.EAP.Services;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class BirthEmailRemindSchedulingServiceTests
    {
        private readonly ServerFixture server;

        public BirthEmailRemindSchedulingServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ContactsWhoseBirthdayIsTheSetDaysAheadGetTheGreeting()
        {
            DateTime ahead = DateTime.Today.AddDays(3);
            using (MailPeer peer = new MailPeer("crm", "secret"))
            {
                // CRM065 is the days ahead the job looks for. At 3, c1, c2 and c4 fall on the day,
                // while c3, one day later, does not; the finally block sets it back to 0.
                Set("CRM065", "3");
                // CRM067 and CRM068 send the job's mail to the peer's host and port; cleanup puts
                // back localhost and 25.
                Set("CRM067", "127.0.0.1");
                Set("CRM068", peer.SmtpPort.ToString());
                AddContact("c1", "王明", null, "Male", ahead, "wang@localhost");
                AddContact("c2", "李红", "红姐", "Female", ahead, "li@localhost");
                AddContact("c3", "赵强", null, "Male", ahead.AddDays(1), "zhao@localhost");
                // A contact with no e-mail is skipped, and stops no other greeting.
                AddContact("c4", "孙丽", null, "Female", ahead, null);
                try
                {
                    new BirthEmailRemindSchedulingService().run();
                }
                finally
                {
                    // Cleanup runs in finally so a failing job leaves no contacts or changed
                    // parameters behind for other tests sharing the server.
                    server.Execute("delete from CRM_CustomerContactMan where id in ('c1','c2','c3','c4')");
                    Set("CRM065", "0");
                    Set("CRM067", "localhost");
                    Set("CRM068", "25");
                }

                // Sorting the recipients makes the check independent of the order the job sends
                // in.
                Assert.Equal(new[] { "li@localhost", "wang@localhost" }, peer.Mails.SelectMany(m => m.To).OrderBy(a => a));
                Assert.All(peer.Mails, m => Assert.Equal("crm@localhost", m.From));
                // Without a call name, the greeting is the name plus 先生 for a male contact; c2's
                // call name 红姐 stands alone in place of name and title.
                Assert.Equal("王明先生:  生日祝福  祝您生日快乐！", Body(peer.Mails.Single(m => m.To[0] == "wang@localhost")));
                Assert.Equal("红姐:  生日祝福  祝您生日快乐！", Body(peer.Mails.Single(m => m.To[0] == "li@localhost")));
            }
        }

        [Fact]
        public void AnAddressThatCannotBeSentToStopsNoOtherGreeting()
        {
            using (MailPeer peer = new MailPeer("crm", "secret"))
            {
                Set("CRM067", "127.0.0.1");
                Set("CRM068", peer.SmtpPort.ToString());
                // "zhao.localhost" has no @; the job must still go on and mail wang@localhost.
                AddContact("c1", "赵强", null, "Male", DateTime.Today, "zhao.localhost");
                AddContact("c2", "王明", null, "Male", DateTime.Today, "wang@localhost");
                try
                {
                    new BirthEmailRemindSchedulingService().run();
                }
                finally
                {
                    server.Execute("delete from CRM_CustomerContactMan where id in ('c1','c2')");
                    Set("CRM067", "localhost");
                    Set("CRM068", "25");
                }

                Assert.Equal(new[] { "wang@localhost" }, peer.Mails.SelectMany(m => m.To));
            }
        }

        /// <summary>
        /// The text of a mail whose body is UTF-8 in base64, its last line.
        /// </summary>
        private static string Body(MailPeer.Mail mail)
        {
            // Dropping empty entries keeps a trailing CRLF from leaving an empty last line.
            string[] lines = mail.Data.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            return Encoding.UTF8.GetString(Convert.FromBase64String(lines[lines.Length - 1]));
        }

        private void Set(string code, string value)
        {
            server.Execute("update CRM_ParameterConfig set paraValue='" + value + "' where paraCode='" + code + "'");
        }

        private void AddContact(string id, string name, string callName, string gender, DateTime birthday, string email)
        {
            // 2000 is a leap year, so a 29 February taken from DateTime.Today still makes a valid
            // date; e.g. today plus 3 on 26 February 2028 is stored as 2000-02-29.
            server.Execute("insert into CRM_CustomerContactMan(id, name, contactManCallName, contactManGender, contactManBirthDay, email) values ('"
                + id + "', N'" + name + "', " + (callName == null ? "null" : "N'" + callName + "'") + ", '" + gender + "', '"
                + new DateTime(2000, birthday.Month, birthday.Day).ToString("yyyy-MM-dd") + "', " + (email == null ? "null" : "'" + email + "'") + ")");
        }
    }
}
