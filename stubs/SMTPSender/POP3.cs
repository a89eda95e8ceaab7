// Stand-in for SMTPSender's POP3 client (see SMTP.cs): a small POP3 client over TcpClient. Each
// call logs in (USER/PASS), asks its one question and quits; a host may be "host:port" (110 by
// default). A message comes back as a MailMessage with its sender and subject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SMTPSender
{
    public class POP3
    {
        private readonly string host;
        private readonly int port;
        private readonly string user;
        private readonly string password;

        public POP3(string host, string user, string password)
        {
            this.host = SMTP.HostPort(host, 110, out port);
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// The number of messages in the mailbox (STAT).
        /// </summary>
        public int GetNumberOfNewMessages()
        {
            return int.Parse(Ask("STAT", false)[0].Split(' ')[1]);
        }

        /// <summary>
        /// Message number index (from 0), or null when the server has no such message.
        /// </summary>
        public MailMessage GetNewMessage(int index)
        {
            List<string> lines = Ask("RETR " + (index + 1), true);
            if (lines == null)
                return null;
            MailMessage message = new MailMessage();
            Dictionary<string, string> headers = Headers(lines);
            string value;
            if (headers.TryGetValue("from", out value))
                message.From = new MailAddress(Decode(value));
            if (headers.TryGetValue("subject", out value))
                message.Subject = Decode(value);
            return message;
        }

        /// <summary>
        /// Runs one command in a session of its own: its answer's lines (the status line first),
        /// or null when the server refuses the command.
        /// </summary>
        private List<string> Ask(string command, bool multiline)
        {
            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII);
                writer.NewLine = "\r\n";
                writer.AutoFlush = true;
                Expect(reader.ReadLine());
                writer.WriteLine("USER " + user);
                Expect(reader.ReadLine());
                writer.WriteLine("PASS " + password);
                Expect(reader.ReadLine());
                writer.WriteLine(command);
                string status = reader.ReadLine();
                List<string> lines = null;
                if (status != null && status.StartsWith("+OK"))
                {
                    lines = new List<string> { status };
                    string line;
                    while (multiline && (line = reader.ReadLine()) != null && line != ".")
                        lines.Add(line.StartsWith(".") ? line.Substring(1) : line);
                }
                writer.WriteLine("QUIT");
                return lines;
            }
        }

        private static void Expect(string status)
        {
            if (status == null || !status.StartsWith("+OK"))
                throw new IOException("POP3: " + status);
        }

        /// <summary>
        /// The header fields of a message (after its status line), by lower-case name, folded
        /// lines joined.
        /// </summary>
        private static Dictionary<string, string> Headers(List<string> lines)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            string name = null;
            for (int i = 1; i < lines.Count && lines[i].Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                if ((lines[i][0] == ' ' || lines[i][0] == '\t') && name != null)
                    headers[name] += " " + lines[i].Trim();
                else if (colon > 0)
                    headers[name = lines[i].Substring(0, colon).Trim().ToLowerInvariant()] = lines[i].Substring(colon + 1).Trim();
            }
            return headers;
        }

        /// <summary>
        /// Decodes the encoded words (=?charset?B|Q?text?=) of a header value.
        /// </summary>
        private static string Decode(string value)
        {
            value = Regex.Replace(value, @"(?<=\?=)\s+(?==\?)", "");
            return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                Encoding encoding = Encoding.GetEncoding(m.Groups[1].Value);
                string text = m.Groups[3].Value;
                if (m.Groups[2].Value.ToUpperInvariant() == "B")
                    return encoding.GetString(Convert.FromBase64String(text));
                List<byte> bytes = new List<byte>();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '=' && i + 2 < text.Length)
                    {
                        bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else
                    {
                        bytes.Add((byte)(text[i] == '_' ? ' ' : text[i]));
                    }
                }
                return encoding.GetString(bytes.ToArray());
            });
        }
    }
}
