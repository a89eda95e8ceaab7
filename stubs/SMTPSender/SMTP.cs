// Stand-in for SMTPSender, an SMTP/POP3 client library, with only the members the services
// call. SMTP hands the mail on to System.Net.Mail.SmtpClient. A host may name its port as
// "host:port" (25 by default).
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace SMTPSender
{
    public class SMTP
    {
        /// <summary>
        /// Sends one mail to the addresses in to (comma-separated). priority is a MailPriority
        /// name ("High"), format "Text" or "HTML", attachments file paths separated by ';'.
        /// No user: no login.
        /// </summary>
        public void Send(string host, string from, string to, string user, string password, string subject, string body, string priority, string format, string attachments)
        {
            int port;
            string name = HostPort(host, 25, out port);
            using (MailMessage message = new MailMessage(from, to, subject, body))
            {
                message.SubjectEncoding = Encoding.UTF8;
                message.BodyEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(priority))
                    message.Priority = (MailPriority)Enum.Parse(typeof(MailPriority), priority, true);
                message.IsBodyHtml = "HTML".Equals(format, StringComparison.OrdinalIgnoreCase);
                foreach (string file in (attachments ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    message.Attachments.Add(new Attachment(file.Trim()));
                SmtpClient client = new SmtpClient(name, port);
                if (!string.IsNullOrEmpty(user))
                    client.Credentials = new NetworkCredential(user, password);
                client.Send(message);
            }
        }

        /// <summary>
        /// The host name of "host[:port]", and its port or the default one.
        /// </summary>
        internal static string HostPort(string host, int defaultPort, out int port)
        {
            int colon = host.LastIndexOf(':');
            port = colon < 0 ? defaultPort : int.Parse(host.Substring(colon + 1));
            return colon < 0 ? host : host.Substring(0, colon);
        }
    }
}
