// Stand-in for UFmobileClientLib, the SMS gateway's COM client (interface SMS, coclass
// SMSClass), with only the members the services call. The gateway is a folder that the
// appSettings key SmsGatewayFolder names (environment variables in it are expanded; a relative
// folder lies under the server's root, the parent of the program's folder). Per company id:
//   <company>/account.txt     the account: lines user=…, password=…, balance=… (messages left)
//   <company>/sent/*.sms      what the gateway sent
//   <company>/inbox/*.sms     incoming messages waiting, put there by whoever plays the phones
//   <company>/received/*.sms  incoming messages handed to a client
// A message file holds the header lines From:, To: (for an incoming message, the extension
// serial it was addressed to) and Time: (yyyy-MM-dd HH:mm:ss; for an incoming message the file's
// time if missing), a blank line, then the text, all UTF-8. An incoming message's id is its
// file's name.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UFmobileClientLib
{
    public interface SMS
    {
        int SetGatewayUrl(string url);
        int SetAgentParam(int useAgent, string agentServer, int agentPort, string agentUser, string agentPassword);

        /// <summary>
        /// 0 when logged in; -1 the gateway can't be reached, -2 no such account, -3 wrong password.
        /// </summary>
        int Login(string userName, string password, int companyID);
        int Logout();
        int GetSmsBalance(ref float balance);

        /// <summary>
        /// Sends the text to each of the comma-separated numbers: the count of messages sent, or
        /// -1 not logged in, -2 no valid number, -4 balance too low.
        /// </summary>
        int SendSms(string destinations, string content, string extSerial, string reserved, ref string msgID);

        /// <summary>
        /// Takes up to maxCount waiting messages into the client: their count, or -1 not logged in.
        /// </summary>
        int ReceiveSms(int maxCount);

        /// <summary>
        /// The next message taken: 0, or -1 none left, -3 its file can't be read.
        /// </summary>
        int ReadSms(ref string from, ref string to, ref string time, ref string msgID, ref string msg);
        int GetLastError(ref string error);
    }

    public class SMSClass : SMS
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private static readonly object balanceLock = new object();

        private string gatewayUrl;
        private bool useAgent;
        private string agentServer;
        private string account;
        private readonly Queue<string> taken = new Queue<string>();
        private string lastError = "";

        /// <summary>
        /// The gateway's folder, as the setting SmsGatewayFolder names it (default "sms").
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["SmsGatewayFolder"] ?? "sms");
                return Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')), folder);
            }
        }

        public int SetGatewayUrl(string url)
        {
            gatewayUrl = url;
            return 0;
        }

        public int SetAgentParam(int useAgent, string agentServer, int agentPort, string agentUser, string agentPassword)
        {
            this.useAgent = useAgent == 1;
            this.agentServer = agentServer;
            return 0;
        }

        public int Login(string userName, string password, int companyID)
        {
            Logout();
            Uri uri;
            if (!Uri.TryCreate(gatewayUrl, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")
                || (useAgent && string.IsNullOrEmpty(agentServer)) || !Directory.Exists(Folder))
                return fail(-1, "无法连接短信网关: " + gatewayUrl);
            string folder = Path.Combine(Folder, companyID.ToString(CultureInfo.InvariantCulture));
            Dictionary<string, string> fields = readAccount(folder);
            if (fields == null || !fields.ContainsKey("user") || fields["user"] != userName)
                return fail(-2, "没有该短信账号: " + companyID + " " + userName);
            if (!fields.ContainsKey("password") || fields["password"] != (password ?? ""))
                return fail(-3, "短信账号密码错误");
            account = folder;
            lastError = "";
            return 0;
        }

        public int Logout()
        {
            account = null;
            taken.Clear();
            return 0;
        }

        public int GetSmsBalance(ref float balance)
        {
            if (account == null)
                return fail(-1, "未登录");
            balance = readBalance();
            return 0;
        }

        public int SendSms(string destinations, string content, string extSerial, string reserved, ref string msgID)
        {
            if (account == null)
                return fail(-1, "未登录");
            string[] numbers = (destinations ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0 && n.All(c => char.IsDigit(c) || c == '+')).ToArray();
            if (numbers.Length == 0)
                return fail(-2, "没有有效的手机号: " + destinations);
            lock (balanceLock)
            {
                float balance = readBalance();
                if (balance < numbers.Length)
                    return fail(-4, "短信余额不足");
                msgID = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.Combine(account, "sent"));
                File.WriteAllText(Path.Combine(account, "sent", msgID + ".sms"), "From: " + extSerial + "\nTo: " + string.Join(",", numbers)
                    + "\nTime: " + DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture) + "\n\n" + content, Utf8);
                writeBalance(balance - numbers.Length);
            }
            return numbers.Length;
        }

        public int ReceiveSms(int maxCount)
        {
            if (account == null)
                return fail(-1, "未登录");
            string inbox = Path.Combine(account, "inbox"), received = Path.Combine(account, "received");
            Directory.CreateDirectory(received);
            int count = 0;
            foreach (string file in Directory.Exists(inbox) ? Directory.GetFiles(inbox, "*.sms").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0])
            {
                if (count == maxCount)
                    break;
                string target = Path.Combine(received, Path.GetFileName(file));
                try
                {
                    File.Move(file, target);
                }
                catch (IOException)
                {
                    continue;   // another client took it
                }
                taken.Enqueue(target);
                count++;
            }
            return count;
        }

        public int ReadSms(ref string from, ref string to, ref string time, ref string msgID, ref string msg)
        {
            if (taken.Count == 0)
                return fail(-1, "没有短信");
            string file = taken.Dequeue();
            string text;
            try
            {
                text = File.ReadAllText(file, Utf8).Replace("\r\n", "\n");
            }
            catch (IOException e)
            {
                return fail(-3, e.Message);
            }
            int body = text.IndexOf("\n\n", StringComparison.Ordinal);
            Dictionary<string, string> headers = fields(body < 0 ? text : text.Substring(0, body), ':');
            from = value(headers, "From");
            to = value(headers, "To");
            time = headers.ContainsKey("Time") ? headers["Time"] : File.GetLastWriteTime(file).ToString(TimeFormat, CultureInfo.InvariantCulture);
            msgID = Path.GetFileNameWithoutExtension(file);
            msg = body < 0 ? "" : text.Substring(body + 2).TrimEnd('\n');
            return 0;
        }

        public int GetLastError(ref string error)
        {
            error = lastError;
            return 0;
        }

        private int fail(int code, string error)
        {
            lastError = error;
            return code;
        }

        private static Dictionary<string, string> readAccount(string folder)
        {
            string file = Path.Combine(folder, "account.txt");
            return File.Exists(file) ? fields(File.ReadAllText(file, Utf8), '=') : null;
        }

        private float readBalance()
        {
            string balance = value(readAccount(account), "balance");
            return balance.Length == 0 ? 0 : float.Parse(balance, CultureInfo.InvariantCulture);
        }

        private void writeBalance(float balance)
        {
            Dictionary<string, string> account = readAccount(this.account);
            account["balance"] = balance.ToString(CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(this.account, "account.txt"), string.Join("\n", account.Select(f => f.Key + "=" + f.Value)) + "\n", Utf8);
        }

        // "name<separator>value" lines.
        private static Dictionary<string, string> fields(string text, char separator)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int at = line.IndexOf(separator);
                if (at > 0)
                    result[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
            return result;
        }

        private static string value(Dictionary<string, string> fields, string name)
        {
            return fields != null && fields.ContainsKey(name) ? fields[name] : "";
        }
    }
}
