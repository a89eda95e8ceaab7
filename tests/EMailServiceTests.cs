/*
 * Points the mail service at a local MailPeer that offers SMTP and POP3 on its own ports, then
 * sends one mail through it. The mail must arrive with the configured login and sender. It is then
 * read back over POP3 as a list of sender address, subject and date.
 */
using System;
using System.Collections;
using System.Net.Mail;
using Ufida.T.EAP.Aop.Session;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class EMailServiceTests
    {
        private readonly ServerFixture server;

        public EMailServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void MailGoesOutAndComesBackThroughTheMailboxSetUp()
        {
            UserSession s = server.Login("mailer");
            using (MailPeer peer = new MailPeer("crm", "secret"))
            {
                server.Call(s, "IEMailService.SetupSTMPPOP3", "crm", "secret", "127.0.0.1:" + peer.SmtpPort, "127.0.0.1:" + peer.Pop3Port, "crm@localhost");
                server.Call(s, "IEMailService.SendMail", "li@localhost", "拜访安排", "明天上午十点");

                MailPeer.Mail sent = Assert.Single(peer.Mails);
                Assert.Equal("crm", sent.Login);
                Assert.Equal("crm@localhost", sent.From);
                Assert.Equal(new[] { "li@localhost" }, sent.To);

                IList received = (IList)server.Call(s, "IEMailService.ReceiveMail");
                IList mail = (IList)Assert.Single(received);
                Assert.Equal("crm@localhost", ((MailAddress)mail[0]).Address);
                Assert.Equal("拜访安排", mail[1]);
                // The date item equals DateTime.Today, so the received date carries no time of
                // day.
                Assert.Equal(DateTime.Today, mail[2]);
            }
        }
    }
}
