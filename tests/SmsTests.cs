/*
 * Tests the SMS services and the SMS scheduler against a folder-based gateway under the server
 * root, which the server finds through the EAPTEST_SMS_GATEWAY variable. SmsGateway writes the
 * account file and the matching CRM_ParameterConfig settings, drops incoming messages into the
 * inbox, and reads what was sent. Each test class builds a new gateway per test, which resets the
 * account to password secret and balance 100. The tests send through ISmsService, or through
 * Sys_SmsUserOrder rows that SmsSchedulingService picks up, then check the gateway's files, the
 * SMS box tables and the sessions' reminder messages.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SMS gateway stand-in in a folder of the test's server root, with the account 1001.
    /// </summary>
    public class SmsGateway
    {
        /// <summary>
        /// The account folder, Root/sms/1001; the inbox and sent folders sit below it.
        /// </summary>
        public readonly string Account;
        private readonly ServerFixture server;

        public SmsGateway(ServerFixture server)
        {
            this.server = server;
            string folder = Path.Combine(server.Root, "sms");
            // The variable is process-wide, so every gateway built in this process points the
            // server at the same folder.
            Environment.SetEnvironmentVariable("EAPTEST_SMS_GATEWAY", folder);
            Account = Path.Combine(folder, "1001");
            Directory.CreateDirectory(Account);
            Open("secret", 100);
        }

        /// <summary>
        /// The gateway's account and the settings that log in to it.
        /// </summary>
        public void Open(string settingsPassword, int balance)
        {
            // The account itself always has user admin and password secret; only the balance
            // varies.
            File.WriteAllText(Path.Combine(Account, "account.txt"), "user=admin\npassword=secret\nbalance=" + balance + "\n");
            // CRM040 holds the account number 1001 in Base64 and CRM041 the password the server
            // logs in with, so any settingsPassword other than secret makes the login fail.
            Set("CRM040", Convert.ToBase64String(Encoding.ASCII.GetBytes("1001")));
            Set("CRM041", settingsPassword);
            Set("CRM043", "http://localhost/sms");
        }

        public void Set(string code, string value)
        {
            // Rewrites an existing parameter row; a code with no row changes nothing.
            server.Execute("update CRM_ParameterConfig set paraValue='" + value + "' where paraCode='" + code + "'");
        }

        /// <summary>
        /// A message that a phone sends to the extension serial.
        /// </summary>
        public void Incoming(string from, string serial, string text)
        {
            Directory.CreateDirectory(Path.Combine(Account, "inbox"));
            // Each message gets a unique file name; the file holds a From line, a To line with the
            // extension serial, a blank line, then the text, all with LF line ends.
            File.WriteAllText(Path.Combine(Account, "inbox", Guid.NewGuid().ToString("N") + ".sms"), "From: " + from + "\nTo: " + serial + "\n\n" + text);
        }

        /// <summary>
        /// The messages the gateway sent, as their files' text.
        /// </summary>
        public string[] Sent()
        {
            string sent = Path.Combine(Account, "sent");
            // Before anything is sent, the folder may be absent, which gives an empty array.
            return Directory.Exists(sent) ? Directory.GetFiles(sent).Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>
        /// Logs in a user who is also an employee with this mobile number; returns the employee id.
        /// </summary>
        public string Employee(string loginID, string mobile, out UserSession session)
        {
            session = server.Login(loginID);
            string id = (string)session.getAttribute("userid");
            // The employee id is the login's user id, so sessions and SMS rows name the same
            // person; the code is the login, and the name is 员工 followed by the login.
            server.Execute("insert into CRM_Employee(id, code, name, mobileTeleNumber) values ('" + id + "', '" + loginID + "', N'员工" + loginID + "', '" + mobile + "')");
            return id;
        }

        public string Serial(string employee)
        {
            // Returns the first column of the first row; with no serial assigned yet, the [0]
            // index throws, so call it only after a send for this employee.
            return (string)((IList)server.Query("select smsSerialNumber from Sys_SmsSerialNumber_Employee where idEmployee='" + employee + "'")[0])[0];
        }
    }

    [Collection("server")]
    public class SmsServicesTests
    {
        private readonly ServerFixture server;
        private readonly SmsGateway gateway;

        public SmsServicesTests(ServerFixture server)
        {
            this.server = server;
            // xUnit builds this class anew for each test, so each test starts from a freshly
            // opened account.
            gateway = new SmsGateway(server);
        }

        /// <summary>
        /// Builds the ArrayList arguments that the service signatures take.
        /// </summary>
        private static ArrayList List(params object[] items)
        {
            return new ArrayList(items);
        }

        [Fact]
        public void SentMessageReachesTheGatewayAndTheReplyTheReceiveBox()
        {
            UserSession s;
            string me = gateway.Employee("smsa", "13900000101", out s);
            server.Execute("insert into CRM_CustomerContactMan(id, name, mobileTeleNumber) values ('smsc1', N'王五', '13800000101')");

            // Recipients come as a number string with a trailing comma plus an id list, in which a
            // nested list names the contact smsc1 and a bare string is a plain number; the result
            // 2 is the count of numbers sent to.
            object sent = server.Call(s, "ISmsService.sendNewSms", List("13800000101,13800000102,"), List("周五开会"), List(List("smsc1"), "13800000102"), "eap", me);
            Assert.Equal(2, sent);
            string serial = gateway.Serial(me);
            // The employee gets an extension serial of 01 followed by three digits.
            Assert.Matches("^01[0-9]{3}$", serial);
            // Both numbers go out in one message from the employee's serial.
            Assert.Contains("From: " + serial + "\nTo: 13800000101,13800000102\n", gateway.Sent().Single(m => m.EndsWith("周五开会")));
            IList box = (IList)((IList)server.Call(s, "ISmsService.getAllSms", "SendedBox", me))[0];
            // Compares columns 1, 2, 3 and 5 of the first send box row.
            Assert.Equal(new object[] { "smsc1", "13800000102", "员工smsa", "周五开会" }, new[] { box[1], box[2], box[3], box[5] });
            Assert.Equal("周五开会", ((IList)server.Call(s, "ISmsService.getSmsByID", "SendedBox", box[0]))[5]);

            gateway.Incoming("13800000101", serial, "收到");
            gateway.Incoming("13800000109", "", "没有分机号");
            // Only the message addressed to the serial is taken; the one with an empty To line
            // isn't counted.
            Assert.Equal(1, server.Call(s, "ISmsService.receiveNewSms", "eap", me));
            IList received = (IList)((IList)server.Call(s, "ISmsService.getAllSms", "ReceiveBox", me))[0];
            // The sender's number matches contact 王五, so the row shows the contact name, the
            // unread state 未读 and the sender kind 联系人.
            Assert.Equal(new object[] { "王五", "员工smsa", "未读", "联系人", "收到" }, new[] { received[1], received[2], received[4], received[5], received[6] });
            // Read state 1 shows as 1 in the single-row read and as 已读 in the listing.
            server.Call(s, "ISmsService.modifyReadState", received[0], 1);
            Assert.Equal(1, ((IList)server.Call(s, "ISmsService.getSmsByID", "ReceiveBox", received[0]))[4]);
            Assert.Equal("已读", ((IList)((IList)server.Call(s, "ISmsService.getAllSms", "ReceiveBox", me))[0])[4]);

            // A short number such as a bank's is kept whole.
            gateway.Incoming("95588", serial, "余额");
            Assert.Equal(1, server.Call(s, "ISmsService.receiveNewSms", "eap", me));
            // A number that matches nobody is stored in the contact column with senderType 2.
            Assert.Equal(1, server.Query("select * from Sys_SmsReceiveBox where idEmployee='" + me + "' and idCustomerContactMan='95588' and senderType=2").Count);
        }

        [Fact]
        public void GatewayRefusalsComeBackAsTheirCodes()
        {
            UserSession s;
            string me = gateway.Employee("smsb", "13900000102", out s);
            // Every refusal below is checked on this same two-number request.
            Func<object> send = () => server.Call(s, "ISmsService.sendNewSms", List("13800000103,13800000104,"), List("hello"), List("13800000103"), "eap", me);

            // loginSms codes: 0 when accepted, -2 for the unknown account 1002, -3 for a wrong
            // password.
            Assert.Equal(0, server.Call(s, "ISmsService.loginSms", "admin", "secret", 1001, "http://localhost/sms", 0, "", 0, "", ""));
            Assert.Equal(-2, server.Call(s, "ISmsService.loginSms", "admin", "secret", 1002, "http://localhost/sms", 0, "", 0, "", ""));
            Assert.Equal(-3, server.Call(s, "ISmsService.loginSms", "admin", "wrong", 1001, "http://localhost/sms", 0, "", 0, "", ""));
            // A balance of 1 against this two-number send gives -5; a settings password that
            // doesn't match gives -4, and an empty one gives -1.
            gateway.Open("secret", 1);
            Assert.Equal(-5, send());
            gateway.Open("wrong", 100);
            Assert.Equal(-4, send());
            gateway.Open("", 100);
            Assert.Equal(-1, send());
            gateway.Open("secret", 100);
            // None of the refused sends left a file in sent.
            Assert.Empty(gateway.Sent().Where(m => m.EndsWith("hello")));
        }

        [Fact]
        public void TemplatesPassThroughSqlAndSettings()
        {
            UserSession s;
            string me = gateway.Employee("smsd", "13900000104", out s);
            // Creates two templates and deletes one; the listing must hold the first and not the
            // second.
            server.Call(s, "ISmsService.creatrSmsTemplate", "smst1", "节日快乐");
            server.Call(s, "ISmsService.creatrSmsTemplate", "smst2", "生日快乐");
            server.Call(s, "ISmsService.delSmsTemplateByID", "smst2");
            IList templates = (IList)server.Call(s, "ISmsService.getAllSmsTemplate");
            Assert.Contains(templates.Cast<IList>(), t => (string)t[0] == "smst1" && (string)t[1] == "节日快乐");
            Assert.DoesNotContain(templates.Cast<IList>(), t => (string)t[0] == "smst2");

            // The SQL passthrough calls run the statement as given; the order is dated 2099, so a
            // scheduler run doesn't send it meanwhile.
            server.Call(s, "ISmsService.createBySql", "insert into Sys_SmsUserOrder(id, receiver1, content, orderEmployee, willSendTime) values ('smso1', '13800000105', N'明天见', '" + me + "', '2099-01-01')");
            server.Call(s, "ISmsService.updateBySql", "update Sys_SmsUserOrder set content=N'后天见' where id='smso1'");
            Assert.Equal("后天见", ((IList)((IList)server.Call(s, "ISmsService.getAllSms", "UserOrder", me))[0])[6]);
            server.Call(s, "ISmsService.delBySql", "delete from Sys_SmsUserOrder where id='smso1'");
            Assert.Equal(0, ((IList)server.Call(s, "ISmsService.getSmsBySql", "select * from Sys_SmsUserOrder where id='smso1'")).Count);
            // A failing update surfaces as a plain Exception with the message 更新失败.
            Assert.Equal("更新失败", Assert.Throws<Exception>(() => server.Call(s, "ISmsService.updateBySql", "update NoSuchTable set a=1")).Message);

            Assert.Equal("员工smsd", server.Call(s, "ISmsService.getCurUserNameByID", me));
            // The receive interval comes back as text in the first cell of the first row.
            Assert.Equal("5", ((IList)((IList)server.Call(s, "ISmsService.getSmsReceiveInterval"))[0])[0]);
            Assert.Equal(2, ((IList)server.Call(s, "ISmsService.getSmsComPanyRegeditMes")).Count);
            // With no sys_userdata row for the user, the filter matches no customer; a data value
            // of 1 limits it to customers this user created, and admin gets every customer.
            Assert.Equal("select CRM_Customer.id from CRM_Customer where 1=0", server.Call(s, "ISmsService.getCurUserPower"));
            server.Execute("insert into sys_userdata(userid, data) values ('" + me + "', 1)");
            Assert.Equal("select CRM_Customer.id from CRM_Customer where CRM_Customer.createdby='" + me + "'", server.Call(s, "ISmsService.getCurUserPower"));
            Assert.Equal("select CRM_Customer.id from CRM_Customer", server.Call(server.Login("admin"), "ISmsService.getCurUserPower"));
        }
    }

    [Collection("server")]
    public class SmsSchedulingServiceTests
    {
        private readonly ServerFixture server;
        private readonly SmsGateway gateway;

        public SmsSchedulingServiceTests(ServerFixture server)
        {
            this.server = server;
            gateway = new SmsGateway(server);
        }

        [Fact]
        public void DueOrdersAreSentAndRepliesReachTheirEmployees()
        {
            UserSession sb, sc;
            string b = gateway.Employee("smsf", "13900000106", out sb);
            string c = gateway.Employee("smsg", "13900000107", out sc);
            // smso2 and smso3 are due now through getdate(); smso4 is dated 2099.
            Order("smso2", b, "13800000106", "下午三点见", "getdate()");
            Order("smso3", c, "13800000107", "报价已发", "getdate()");
            Order("smso4", b, "13800000108", "下周见", "'2099-01-01'");

            new SmsSchedulingService().run();
            // The run removes the orders it sent, so only smso4 is left.
            Assert.Equal(new object[] { "smso4" }, server.Query("select id from Sys_SmsUserOrder where id like 'smso%'").Cast<IList>().Select(r => r[0]));
            string serialB = gateway.Serial(b), serialC = gateway.Serial(c);
            // Each order goes out from its own employee's serial, to the one number it names.
            Assert.Contains("From: " + serialB + "\nTo: 13800000106\n", gateway.Sent().Single(m => m.EndsWith("下午三点见")));
            Assert.Contains("From: " + serialC + "\nTo: 13800000107\n", gateway.Sent().Single(m => m.EndsWith("报价已发")));
            Assert.Matches("^01[0-9]{3}$", serialC);
            // Sent orders are also filed in the send box with issended set to 1.
            Assert.Equal(1, server.Query("select * from Sys_SmsSendBox where idEmployee='" + c + "' and smsContents=N'报价已发' and issended=1").Count);

            gateway.Incoming("13800000106", serialB, "好");
            // Three messages go to serialC. The one from b's mobile with the 86 prefix is matched
            // to employee b with senderType 1; the two from unknown numbers are filed with
            // senderType 2. The message with no serial is dropped.
            gateway.Incoming("8613900000106", serialC, "收到");
            gateway.Incoming("13700000107", serialC, "是谁");
            gateway.Incoming("95588", serialC, "余额");
            gateway.Incoming("13800000109", "", "没有分机号");
            new SmsSchedulingService().run();
            Assert.Equal(new[] { "你有1条新短信!" }, Reminders(sb));
            // c's reminder counts the three messages filed for c; b's counts the one sent to
            // serialB.
            Assert.Equal(new[] { "你有3条新短信!" }, Reminders(sc));
            IList filed = server.Query("select idCustomerContactMan, senderType, smsContents from Sys_SmsReceiveBox where idEmployee='" + c + "' order by senderType, idCustomerContactMan");
            // Rows are sorted by senderType, then number: b as sender type 1, then 13700000107 and
            // 95588 as type 2.
            Assert.Equal(new object[] { b, 1, "收到", "13700000107", 2, "是谁", "95588", 2, "余额" }, filed.Cast<IList>().SelectMany(r => r.Cast<object>()));
        }

        private void Order(string id, string employee, string to, string text, string time)
        {
            // A positional insert into Sys_SmsUserOrder; time is spliced in raw, so it can be a
            // SQL expression such as getdate() or a quoted date.
            server.Execute("insert into Sys_SmsUserOrder values ('" + id + "', '" + to + "', N'" + text + "', '', '" + employee + "', " + time + ", getdate(), '', '', 0)");
        }

        private static string[] Reminders(UserSession session)
        {
            // Drains the session's queue and keeps only the names of smsRemindservice messages.
            return session.takeMessages().Cast<BroadCastMessage>().Where(m => m.EventName == "smsRemindservice").Select(m => (string)m.Name).ToArray();
        }
    }
}
