/*
 * Runs SMTP and POP3 servers on loopback ports that the OS picks, each on a background thread that
 * serves one connection at a time until its listener stops. The SMTP handler fills Mail records
 * and appends each finished one to Mails under a lock. The POP3 handler copies that list under the
 * same lock for every command, so it serves whatever SMTP has kept by then. The constructor starts
 * both listeners and publishes their ports, and Dispose stops them, which ends both accept loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A small mail server on 127.0.0.1 for the tests: SMTP keeps what it is sent, POP3 serves
    /// what SMTP kept to the one user it knows.
    /// </summary>
    public class MailPeer : IDisposable
    {
        /// <summary>
        /// One message as SMTP received it: the AUTH login, the envelope addresses, and the DATA
        /// lines joined with CRLF, without the closing dot line.
        /// </summary>
        public class Mail
        {
            public string Login;
            public string From;
            public List<string> To = new List<string>();
            public string Data;
        }

        /// <summary>
        /// Shared by both server threads and open to callers; every add and copy inside this class
        /// locks on the list itself.
        /// </summary>
        public readonly List<Mail> Mails = new List<Mail>();
        public readonly int SmtpPort;
        public readonly int Pop3Port;
        private readonly string user;
        private readonly string password;
        /// <summary>
        /// Port 0 lets the OS choose a free port, which Start reads back once the listener is
        /// bound.
        /// </summary>
        private readonly TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener pop3 = new TcpListener(IPAddress.Loopback, 0);

        public MailPeer(string user, string password)
        {
            this.user = user;
            this.password = password;
            SmtpPort = Start(smtp, Smtp);
            Pop3Port = Start(pop3, Pop3);
        }

        /// <summary>
        /// Binds the listener, then accepts clients one after another on a background thread and
        /// hands each stream to serve. A client that drops the connection ends in an IOException,
        /// which ends only that session. Stopping the listener makes the blocking accept throw, and
        /// that ends the loop.
        /// </summary>
        private static int Start(TcpListener listener, Action<StreamReader, StreamWriter> serve)
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            // UTF-8 without a byte-order mark, CRLF line ends and auto-flush, so
                            // each reply line reaches the client as soon as it is written.
                            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                            writer.NewLine = "\r\n";
                            writer.AutoFlush = true;
                            try
                            {
                                serve(new StreamReader(stream, Encoding.UTF8), writer);
                            }
                            catch (IOException)
                            {
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
            // A background thread doesn't keep the test process alive if Dispose is never called.
            thread.IsBackground = true;
            thread.Start();
            // Read after Start, when the bound port is known.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Smtp(StreamReader reader, StreamWriter writer)
        {
            Mail mail = new Mail();
            writer.WriteLine("220 localhost ESMTP");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The first word, upper-cased, picks the reply; verbs not handled below, such as
                // HELO or RSET, just get 250.
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO")
                    writer.Write("250-localhost\r\n250 AUTH LOGIN PLAIN\r\n");
                else if (verb == "AUTH" && line.ToUpperInvariant().StartsWith("AUTH PLAIN"))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length < 3)
                    {
                        // With no credentials on the AUTH line, they come on the next line after
                        // an empty 334 challenge.
                        writer.WriteLine("334 ");
                        parts = new[] { "", "", reader.ReadLine() };
                    }
                    // The decoded PLAIN text holds NUL-separated fields, with the login as the
                    // second one, so index 1 is the login; the password isn't checked.
                    mail.Login = Decode(parts[2]).Split('\0')[1];
                    writer.WriteLine("235 ok");
                }
                else if (verb == "AUTH")
                {
                    string[] parts = line.Split(' ');
                    // AUTH LOGIN: the user name either follows on the AUTH line or answers the
                    // first 334 prompt; the password line after the second prompt is read and
                    // discarded.
                    if (parts.Length < 3)
                    {
                        writer.WriteLine("334 VXNlcm5hbWU6");
                        parts = new[] { "", "", reader.ReadLine() };
                    }
                    mail.Login = Decode(parts[2]);
                    writer.WriteLine("334 UGFzc3dvcmQ6");
                    reader.ReadLine();
                    writer.WriteLine("235 ok");
                }
                else if (verb == "MAIL")
                {
                    // Takes the address between the angle brackets, so the envelope sender is
                    // stored without them.
                    mail.From = Address(line);
                    writer.WriteLine("250 ok");
                }
                else if (verb == "RCPT")
                {
                    mail.To.Add(Address(line));
                    writer.WriteLine("250 ok");
                }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 go on");
                    StringBuilder data = new StringBuilder();
                    // Reads until a line holding a single dot or until the end of the stream; each
                    // kept line gets its CRLF back.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.Append(line).Append("\r\n");
                    mail.Data = data.ToString();
                    lock (Mails)
                        Mails.Add(mail);
                    // Starts the next message on this connection and keeps the login, so a second
                    // MAIL after one AUTH is still attributed to that login.
                    mail = new Mail { Login = mail.Login };
                    writer.WriteLine("250 kept");
                }
                else if (verb == "QUIT")
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                else
                    writer.WriteLine("250 ok");
            }
        }

        private void Pop3(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("+OK POP3");
            string line, login = null;
            bool authorized = false;
            while ((line = reader.ReadLine()) != null)
            {
                // Split in at most two parts, so a PASS value with spaces stays whole.
                string[] parts = line.Split(new[] { ' ' }, 2);
                string verb = parts[0].ToUpperInvariant();
                List<Mail> mails;
                // A fresh snapshot per command, so RETR sees mail that SMTP kept since the login.
                lock (Mails)
                    mails = new List<Mail>(Mails);
                if (verb == "USER")
                {
                    login = parts[1];
                    writer.WriteLine("+OK");
                }
                else if (verb == "PASS")
                {
                    // Only the user and password given to the constructor open the mailbox; a
                    // failed PASS also resets authorized.
                    authorized = login == user && parts[1] == password;
                    writer.WriteLine(authorized ? "+OK" : "-ERR wrong login");
                }
                else if (verb == "QUIT")
                {
                    writer.WriteLine("+OK bye");
                    return;
                }
                else if (!authorized)
                    writer.WriteLine("-ERR log in first");
                else if (verb == "STAT")
                    writer.WriteLine("+OK " + mails.Count + " 0");
                else if (verb == "RETR" && int.Parse(parts[1]) <= mails.Count)
                    writer.Write("+OK\r\n" + mails[int.Parse(parts[1]) - 1].Data + ".\r\n");
                else
                    writer.WriteLine("-ERR");
            }
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Takes the text between the first '&lt;' and the first '&gt;': for "MAIL
        /// FROM:&lt;a@b&gt;", open is 10 and '&gt;' is at 14, so Substring(11, 3) gives "a@b".
        /// </summary>
        private static string Address(string line)
        {
            int open = line.IndexOf('<');
            return line.Substring(open + 1, line.IndexOf('>') - open - 1);
        }

        /// <summary>
        /// Stopping the listeners ends the accept threads through their caught exceptions; Mails
        /// stays readable afterwards.
        /// </summary>
        public void Dispose()
        {
            smtp.Stop();
            pop3.Stop();
        }
    }
}
