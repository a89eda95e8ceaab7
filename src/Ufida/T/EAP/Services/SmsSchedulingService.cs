/*
 * Runs as a scheduled unit that, on each run, exchanges text messages between every configured
 * database and an SMS gateway reached through UFmobileClientLib. For each database in
 * DBConnectionFactory.DBInfos, autoDealWithSms logs into the gateway with settings from
 * CRM_ParameterConfig, sends the user orders that are due, and appends every received message to
 * one list shared by all databases. scheduingTasks then splits that list per database by the
 * database id inside each message's serial. saveNewSms stores the messages and counts them per
 * employee, and each employee with a nonzero count gets a broadcast notice. The smsDB field is
 * loaded from SMSConfig.xml at the start of a run and may be read through getDBidByName while
 * orders are gathered, so it must be set before any database is processed.
 */
using System;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Scheduling;
using System.IO;
using System.Text;
using System.Xml;
using Ufida.T.EAP.Dal;
using System.Collections;
using Ufida.T.EAP.Utils;
using UFmobileClientLib;
using System.Data;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Aop.Util;

namespace Ufida.T.EAP.Services
{
    [Serializable]
    public class SmsSchedulingService : SchedulingUnit
    {
        /// <summary>
        /// These are ReadSms return codes: on no message the reader moves to the next slot, and on
        /// a file open error it ends the current batch.
        /// </summary>
        private const int RET_NO_SMS = -1;
        private const int RET_FILE_OPEN_ERROR = -3;
        private ILog log = LogManager.GetLogger("新短信提醒调度服务");
        /// <summary>
        /// Set from the db elements of SMSConfig.xml by scheduingTasks on each run;
        /// getNewSmsByDsName receives it as an argument, while getDBidByName reads the field
        /// directly.
        /// </summary>
        private XmlNodeList smsDB = null;

        public SmsSchedulingService()
        {
        }
        public override void run()
        {
            scheduingTasks();
        }
        #region 调度器调待调度任务
        /// <summary>
        /// 调度器调度任务
        /// </summary>
        private void scheduingTasks()
        {
            try
            {
                string filename = Constants.getAbsolutePath("/config/SMSConfig.xml");
                XmlDocument xmlDoc = new XmlDocument();
                StringBuilder text = new StringBuilder("");
                string temp;
                // Lines are read as GB2312 and joined without line breaks, so text that spans
                // lines in the file is run together before parsing.
                using (StreamReader sr = new StreamReader(filename, Encoding.GetEncoding("GB2312")))
                {
                    while ((temp = sr.ReadLine()) != null)
                    {
                        text.Append(temp);
                    }
                }
                xmlDoc.LoadXml(text.ToString());
                XmlElement xmlRoot = xmlDoc.DocumentElement;
                // Each db element is expected to carry a dsname attribute and a first child whose
                // text is that database's two-character SMS id.
                smsDB = xmlRoot.GetElementsByTagName("db");

                IList allNewSms = new ArrayList();

                //自动账套中的所有数据{dsName,path}
                Hashtable dbInfos = (Hashtable)DBConnectionFactory.DBInfos.Clone();
                string curDsName;
                //处理用户预定短信，获取所有新短信
                foreach (object o in dbInfos.Keys)
                {
                    curDsName = (string)o;
                    // Every database appends to the same list, so received messages from all of
                    // them are pooled and only sorted back to databases afterwards by serial.
                    autoDealWithSms(curDsName, ref allNewSms);
                }
                // If nothing was received from any database, the run ends here, so nothing is
                // stored and no one is notified.
                if (allNewSms == null || allNewSms.Count == 0) return;
                foreach (object o in dbInfos.Keys)
                {
                    //远程账套的账套名
                    curDsName = (string)o;
                    string[][] employeeAllSms = null;
                    //<listTostring(In alltime),dsName,listTostring(Out alltime),listTostring(Out Name)>
                    IList allNewSmsByDsName = getNewSmsByDsName(curDsName, smsDB, allNewSms);
                    if (allNewSmsByDsName == null || allNewSmsByDsName.Count == 0)
                    {
                        continue;
                    }
                    //保存新短信，并通知相关的员工
                    saveNewSms(curDsName, allNewSmsByDsName, ref employeeAllSms);
                    if (employeeAllSms == null || employeeAllSms.Length == 0)
                    {
                        continue;
                    }
                    foreach (string[] s in employeeAllSms)
                    {
                        int count = int.Parse(s[1]);
                        if (count != 0)
                        {
                            string id = TGuid.NewGuid();
                            string content = "你有" + count.ToString() + "条新短信!";
                            string userid = s[0];
                            // The notice goes to sessions whose userid attribute equals the
                            // CRM_Employee id, and only when that employee got at least one
                            // message in this run.
                            BroadCastWorker.broadcastWithSessionCondition(id, content, "smsRemindservice", BroadCastTarget.USER, "userid", userid);
                        }

                    }

                }
            }
            catch (Exception e)
            {
                // An exception anywhere stops the remaining databases for this run and is only
                // logged; the next scheduled run starts over from the configuration file.
                log.Warn(e.Message);
            }
        }

        #region //处理用户预定短信
        /// <summary>
        /// 自动处理用户预定短信
        /// </summary>
        /// <param name="dsName">远程账套dsName</param>
        private void autoDealWithSms(string dsName, ref IList allDsNewSmsList)
        {

            // Everything for one database runs in one transaction on its own session, which the
            // outer finally closes. A null from GetDsCustomBuiltSms skips both sending and
            // receiving, while an empty array skips only sending. Every exit after the SMS object
            // is created goes through Logout.
            DBSession curSession = DBSessionFactory.getDBSession(dsName);
            if (curSession == null) return;
            curSession.beginTransaction();
            try
            {
                //遍历预定短信
                //当前账套中预定短信的序号  以登录短信平台 并清除
                IList customBuiltSms = new ArrayList();
                //当前登录用户根据cellphonenumber匹配 的员工
                string[] customerBuiltSmsIDs = GetDsCustomBuiltSms(curSession, dsName, ref customBuiltSms);
                if (customerBuiltSmsIDs == null)
                {
                    return;
                }
                UFmobileClientLib.SMS sms = new UFmobileClientLib.SMSClass();
                try
                {
                    // Assuming one row per code, sorting by paracode fixes each setting's index: 0
                    // CRM040 company id, 1 CRM041 password, 2 CRM042 proxy flag, 3 CRM043 gateway
                    // URL, 4 CRM044 proxy host, 5 CRM045 proxy port, 6 CRM046 proxy user, 7 CRM047
                    // proxy password. Fewer rows make one of the index reads below throw.
                    string sqlGetSmsMemo = "select paraValue  from CRM_ParameterConfig where paracode in ('CRM040','CRM041','CRM042','CRM044','CRM047','CRM043','CRM046','CRM045') order by paracode";
                    IList allSmsConfig = curSession.find(sqlGetSmsMemo);
                    string smsUserName = "admin";
                    IList smsUserPasswdIL = (IList)allSmsConfig[1];
                    string smsUserPasswd = smsUserPasswdIL[0].ToString();
                    IList smsRegIDIL = (IList)allSmsConfig[0];
                    string smsRegID = smsRegIDIL[0].ToString();
                    // An empty stored value, or one equal to this literal, counts as no company
                    // id; anything else is Base64-decoded. An empty result makes the int.Parse
                    // before login throw, which passes through Logout and the session close up to
                    // the run's catch.
                    if (smsRegID == null || smsRegID.Length == 0 || smsRegID.Equals("22B7715AC000"))
                    {
                        smsRegID = string.Empty;
                    }
                    else
                    {
                        smsRegID = EncryptUtils.DecodeBase64(smsRegID);
                    }
                    IList smsUrlIL = (IList)allSmsConfig[3];
                    string sms_url = smsUrlIL[0].ToString();

                    int needProxy = 0;
                    IList needProxyIL = (IList)allSmsConfig[2];
                    // Only the exact text proxy turns the proxy on; any other value leaves it off.
                    if (needProxyIL[0].ToString().Equals("proxy")) needProxy = 1;

                    IList proxyIPIL = (IList)allSmsConfig[4];
                    string proxyIP = proxyIPIL[0].ToString();
                    IList proxyPortIL = (IList)allSmsConfig[5];
                    string proxyPort = proxyPortIL[0].ToString();
                    IList proxyNameIL = (IList)allSmsConfig[6];
                    string proxyName = proxyNameIL[0].ToString();
                    IList proxyPasswordIL = (IList)allSmsConfig[7];
                    string proxyPassword = proxyPasswordIL[0].ToString();
                    // Same rule as for the company id.
                    if (proxyPassword == null || proxyPassword.Length == 0 || proxyPassword.Equals("22B7715AC000"))
                    {
                        proxyPassword = string.Empty;
                    }
                    else
                    {
                        proxyPassword = EncryptUtils.DecodeBase64(proxyPassword);
                    }
                    // Without a password or gateway URL, or with the proxy on but no host or port,
                    // the method returns before logging in; the finally below still calls Logout.
                    if (smsUserPasswd.Length == 0 || sms_url.Length == 0)
                    {
                        return;
                    }
                    if (needProxy == 1)
                    {
                        if (proxyIP.Length == 0 || proxyPort.Length == 0)
                        {
                            return;
                        }
                    }
                    sms.SetGatewayUrl(sms_url);
                    if (needProxy == 1)
                    {
                        // A port that is not an integer throws here and, like a bad company id,
                        // ends the whole run through the outer catch.
                        int port = int.Parse(proxyPort);
                        sms.SetAgentParam(needProxy, proxyIP, port, proxyName, proxyPassword);
                    }

                    // As in SmsServices: CRM041 is the password, and CRM040 the company id, which
                    // must hold an integer.
                    int companyID = int.Parse(smsRegID);
                    int loginResult = sms.Login(smsUserName, smsUserPasswd, companyID);//帐号登录
                    // A negative login result ends the method without sending or receiving.
                    if (loginResult < 0)
                    {
                        return;
                    }

                    float balance = 0;
                    sms.GetSmsBalance(ref balance);
                    try
                    {
                        // Each entry of customBuiltSms is laid out as 0 destination, 1 content, 2
                        // employee id, 3 employee serial, 4 customer contact, 5 other contact
                        // numbers and 6 order id.
                        if (customerBuiltSmsIDs.Length != 0)//预定短信中可以删除的预定ID
                        {
                            foreach (IList curCustomBuiltSms in customBuiltSms)//根据预定ID 遍历预定
                            {

                                //发送对象
                                string destinationAdress = curCustomBuiltSms[0].ToString();
                                //短信内容
                                string messages = curCustomBuiltSms[1].ToString().Trim();
                                //本条短信的序号
                                string smsSerial = curCustomBuiltSms[3].ToString();

                                //'假设用接口做账套的DB_ID为001,那么该接口序列为001002,用员工做账套的DB_ID为001,那么该接口序列为001003'
                                string idEmployee = curCustomBuiltSms[2].ToString();
                                string customerContactMan = curCustomBuiltSms[4].ToString();
                                string otherContactManNOs = curCustomBuiltSms[5].ToString();
                                string idSmsUserOrder = curCustomBuiltSms[6].ToString();
                                //发送时间
                                string sendLocalTime = DateTime.Now.ToString();
                                //发送次数
                                int sendTimes = 1;
                                //记录发送的短信结果
                                string smsUuid = string.Empty;

                                // 发送短信
                                int result = sms.SendSms(destinationAdress, messages, smsSerial, "", ref smsUuid);
                                // The employee's serial is handed to SendSms, and the receiving
                                // side matches each message's destination address against such
                                // serials. A positive result counts as sent and is stored as
                                // sendcount in the detail table.
                                if (result > 0)
                                {
                                    //插入到 SendBox 已发送的短信
                                    string uid = TGuid.NewGuid();
                                    string insertSql = "insert into Sys_SmsSendBox values('" + uid + "','" + escapeSql(customerContactMan) + "','" + escapeSql(otherContactManNOs) + "','" + escapeSql(idEmployee) + "','" + escapeSql(messages) + "','" + sendLocalTime + "'," + sendTimes + ",'" + escapeSql(smsUuid) + "','" + escapeSql(smsSerial) + "')";

                                    curSession.execute(insertSql);
                                    //插入到发送明细表 
                                    //插入数据SMS_USER_SMS_SERVER
                                    string insertEmployeeSqlText = " insert into Sys_SmsEmployeeSendDetail (employeeid,senddate,sendcount) values ('" + escapeSql(idEmployee) + "','" + sendLocalTime + "','" + result + "')";
                                    curSession.execute(insertEmployeeSqlText);
                                    //删除本条用户预约短信
                                    string deleteText = "delete from sys_smsUserOrder  where id = '" + escapeSql(idSmsUserOrder) + "'";
                                    // The order is deleted only after a successful send. A failed
                                    // order therefore stays in sys_smsUserOrder with isSended 0,
                                    // and because the due condition also matches past send times,
                                    // it is picked up again on the next run.
                                    curSession.execute(deleteText);
                                }
                            }
                            // The commit also covers the serial rows that findEmployeeSerial
                            // inserted while the orders were gathered.
                            curSession.commit();//将删除的ID 保存到服务器
                        }
                    }

                    catch (Exception)
                    {
                        // A rollback undoes this loop's inserts and deletes together with those
                        // serial rows; the gateway sends are not part of the transaction. The
                        // exception is swallowed, and receiving still follows.
                        curSession.rollback();
                    }

                    //收取短信
                    string lastError = null;
                    // Pulls with ReceiveSms(80) and pulls again only while a batch count reaches
                    // 80; a negative count returns at once, keeping the messages already added to
                    // the shared list.
                    while (true)
                    {
                        // 收取短信
                        int pulledSmsCount = sms.ReceiveSms(80);
                        sms.GetLastError(ref lastError);//获取最近一次发生的错误
                        if (pulledSmsCount < 0)
                        {
                            return;
                        }
                        // 读取已经收取到缓冲区的短信
                        string messageReceived = null;
                        string sourceAdress = null;
                        string svrReceivedLocalTime = null;
                        string smsReceivedID = null;
                        string destinationReceivedAdress = null;
                        for (int i = 0; i < pulledSmsCount; i++)
                        {
                            int readResult = sms.ReadSms(ref sourceAdress, ref destinationReceivedAdress, ref svrReceivedLocalTime, ref smsReceivedID, ref messageReceived);
                            // An empty slot is skipped. A file open error stops reading this
                            // batch, and the outer loop then goes on only if the batch count was
                            // 80 or more.
                            if (readResult == RET_NO_SMS)
                            {
                                continue;
                            }
                            else if (readResult == RET_FILE_OPEN_ERROR) break;
                            else
                            {
                                // Entries are stored by position and read by index in
                                // getNewSmsByDsName and saveNewSms: 0 destination (the serial),
                                // 1 source, 2 svrReceivedLocalTime, 3 message, 4 smsReceivedID.
                                IList subs = new ArrayList();
                                subs.Add(destinationReceivedAdress);//收取该条短信的SN编号
                                subs.Add(sourceAdress);
                                subs.Add(svrReceivedLocalTime);
                                subs.Add(messageReceived);
                                subs.Add(smsReceivedID);
                                allDsNewSmsList.Add(subs);
                            }
                        }
                        if (pulledSmsCount < 80)
                            break;
                    }
                }
                finally
                {
                    sms.Logout();
                }
                //交给客户端，当前账套的所有新定短信	
            }
            finally
            {
                curSession.close();
            }
        }
        #endregion
        #region 保存新短信到远端数据库，并通知相关用户
        /// <summary>
        /// 保存新短信到远程账套，并通知员工
        /// </summary>
        /// <param name="DsName">账套名</param>
        /// <param name="allNewSmsByDsName">该账套的所有新短信</param>
        /// <param name="employeeAllSms">返回本次调度该账套的所有员工和各自接收的短信替数组</param>
        private void saveNewSms(string DsName, IList allNewSmsByDsName, ref string[][] employeeAllSms)
        {
            // Stores each message for this database in sys_SmsReceiveBox within one transaction
            // and counts, per CRM_Employee row, the messages routed to that employee. Every
            // employee starts at 0, so the array also lists employees with nothing new; the caller
            // notifies only nonzero ones. A null session leaves employeeAllSms null.
            DBSession session = DBSessionFactory.getDBSession(DsName);
            if (session == null) return;
            session.beginTransaction();
            try
            {
                //必须保证CRM_Employee 表装载新员工
                string sqlGetAllEmployee = "select id from CRM_Employee where 1=1";
                IList allEmployee = session.find(sqlGetAllEmployee);
                employeeAllSms = new string[allEmployee.Count][];
                for (int i = 0; i < employeeAllSms.Length; i++)
                {
                    IList employee = (IList)allEmployee[i];
                    employeeAllSms[i] = new string[2];
                    employeeAllSms[i][0] = employee[0].ToString();
                    employeeAllSms[i][1] = "0";
                }
                foreach (IList subs in allNewSmsByDsName)
                {
                    //主键
                    string uid = TGuid.NewGuid();
                    //手机号
                    string sender = subs[1].ToString();
                    //截取11位号码 通信短信中心地址+11位手机号=15位数字
                    string phoneNumber = string.Empty;
                    //发送邮件的类型为用户还是客户
                    int senderType = 0;
                    //短信SN
                    string senderSN = subs[0].ToString();
                    //接收时间
                    string receivedTime = subs[2].ToString();
                    //短信内容
                    string content = subs[3].ToString();
                    //短信ID
                    string smsID = subs[4].ToString();
                    // Keeps the last 11 characters of a longer sender, so a 15-character sender
                    // drops its first four; shorter senders are used as they are.
                    if (sender.Length > 11)
                    {
                        phoneNumber = sender.Substring(sender.Length - 11);

                    }
                    else
                    {
                        phoneNumber = sender;
                    }

                    // In this SQL Server if exists query, a matching customer contact wins with
                    // senderType 0, and otherwise an employee match gives 1. A match replaces the
                    // phone number with that record's id; with no match of either kind the number
                    // is kept and senderType becomes 2.
                    string sqlGetSender = "if exists(select * from CRM_CustomerContactMan where mobileTeleNumber='" + escapeSql(phoneNumber) + "') select id,0 as senderType from CRM_CustomerContactMan where mobileTeleNumber='" + escapeSql(phoneNumber) + "'else select id,1 as senderType from CRM_Employee where mobileTeleNumber='" + escapeSql(phoneNumber) + "'";
                    IList senderIDAndType = session.find(sqlGetSender);
                    if (senderIDAndType != null && senderIDAndType.Count != 0)
                    {
                        IList senderRecord = (IList)senderIDAndType[0];
                        phoneNumber = senderRecord[0].ToString();

                        if (senderRecord[1].ToString().Equals("1"))
                            senderType = 1;
                    }
                    else
                    {
                        senderType = 2;
                    }

                    //假设用接口做账套的DB_ID为001,那么该接口序列为001002,用员工做账套的DB_ID为001,那么该接口序列为001003'
                    string sqlGetEmployee = "select idEmployee from Sys_SmsSerialNumber_Employee where smsSerialNumber='" + escapeSql(senderSN) + "'";
                    IList smsSerialAndEmployee = session.find(sqlGetEmployee);
                    // A serial with no registered employee leaves a fresh GUID here. The row is
                    // still stored under it, but it matches no entry in employeeAllSms, so nobody
                    // is counted or notified.
                    string notifyEmployee = TGuid.NewGuid();
                    if (smsSerialAndEmployee != null && smsSerialAndEmployee.Count != 0)
                    {
                        IList employee = (IList)smsSerialAndEmployee[0];
                        notifyEmployee = employee[0].ToString();
                    }
                    //统计每个员工收到的短信量  保存
                    try
                    {
                        //该员工接收的短信 //插入到接收箱中
                        string insertText = " insert into sys_SmsReceiveBox values ('" + uid + "','" + escapeSql(phoneNumber) + "','" + escapeSql(notifyEmployee) + "','" + escapeSql(receivedTime) + "','" + escapeSql(content) + "',0,'" + escapeSql(smsID) + "'," + senderType + ")";
                        // An insert that throws skips only this message's count; the empty catch
                        // ignores it, the loop goes on and the commit below still runs.
                        session.execute(insertText);
                        int idx = getEmployeeIndexByID(notifyEmployee, employeeAllSms);
                        if (idx != -1)
                        {
                            string curCount = employeeAllSms[idx][1];
                            int count = int.Parse(curCount) + 1;
                            curCount = count.ToString();
                            employeeAllSms[idx][1] = curCount;
                        }
                    }
                    catch (Exception)
                    {
                        //员工都不存在碰巧满足 编号 和服务器账户相同 的情况 ，那么就不要保存到SMS_RECEIVE_BOX
                    }
                }
                session.commit();
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                session.rollback();
            }
            finally
            {
                session.endTransaction();
            }
        }
        #endregion
        #region 返回指定账套的新短信
        /// <summary>
        /// allNewSms<listTostring(PhoneNumber),listTostring(SN),listTostring(Sms)>
        /// smsDB 短信配置信息
        /// 返回指定账套的新短信,同时将接受的平台短信响应
        /// </summary> 
        private IList getNewSmsByDsName(string DsName, XmlNodeList xmlNodeList, IList allNewSms)
        {
            //暂时只从配置文件中获取前两位
            IList curNewSms = new ArrayList();
            //每个账套拥有的短信DB_ID
            string smsDBID = string.Empty;
            foreach (XmlNode xn in xmlNodeList)
            {
                // The first db element whose dsname equals DsName supplies the id from its first
                // child's text; a db element without a dsname attribute makes this line throw.
                string curDsName = xn.Attributes["dsname"].Value;
                if (curDsName == DsName)
                {
                    smsDBID = xn.FirstChild.InnerText;
                    break;
                }
            }
            // A configured id longer than two characters after trimming returns null. With no
            // matching element the id stays empty, and since every two-character slice differs
            // from it, the result is an empty list.
            if (smsDBID.Trim().Length > 2) return null;
            foreach (IList subs in allNewSms)
            {
                string sn = subs[0].ToString();
                // The database ID is the first two of the last five characters, e.g. "01001" gives
                // "01". A value shorter than five characters, such as a message sent without an
                // extension serial, names no database and is filed nowhere.
                if (sn.Length < 5) continue;
                string lastsn = sn.Substring(sn.Length - 5, 5);
                string sn_db_id = lastsn.Substring(0, 2);
                if (sn_db_id == smsDBID)
                {
                    curNewSms.Add(subs);
                }

            }
            return curNewSms;
        }
        #endregion
        #region 在字符串数组中查找某个员工的短信定数组
        /// <summary>
        /// 在字符串数组中查找某个员工的短信01定数组
        /// </summary>
        /// <param name="id"></param>
        /// <param name="allEmployee"></param>
        /// <returns></returns>
        private int getEmployeeIndexByID(string id, string[][] allEmployee)
        {
            // Linear search by exact, case-sensitive equality on the id column; -1 means absent,
            // which saveNewSms treats as no one to count.
            for (int i = 0; i < allEmployee.Length; i++)
            {

                string[] sub = allEmployee[i];
                if (sub[0] == id)
                {
                    return i;
                }
            }

            return -1;
        }
        #endregion
        #region 获取手机用户中，当前账套预约的短信
        /// <summary>
        /// 查找符合条件当前用户的预约短信 需要有事物处理
        /// Sys_SmsUserOrder(预定的Dsname目标用户手机号发送内容保存时间preSendMsgemployeeid) 
        /// Sys_SmsSerialNumber_Employee(employeeid interfaceSerialNumber_Employee) 
        /// Sys_SmsSendBox 发送箱(Uid,Senddate,发送时间SendMsgSerialNumber_Employee员工和发送短信序号NumberornameDesMobileNumber目标手机号SendTime发送日期SendCount发送次数SmsSerial提供的短信唯一序号 
        /// Sys_SmsReceiveBox 接受箱(Uid,ReceiveMsgPhoneNumber发送方企业员工自己的手机号Receiverhaved,已经浏览NameSrcMobileNumber短信发送方手机号Content,Date发送时间)
        ///  Sys_SmsEmployeeSendDetail (employeeid员工在网上服务器发送时的存放序号senddate发送时间sendcount发送短信的序号
        /// </summary>
        /// <param name="name">当前用户的session账套</param>
        /// <returns> 
        /// 返回当前用户——员工 所有未发送的预约短信  idSmsUserOrder destinationAdress idEmployee messages
        /// </returns>
        private string[] GetDsCustomBuiltSms(DBSession session, string name, ref IList curDsCustomBuiltSms)
        {
            // Returns the ids of the due orders and fills curDsCustomBuiltSms with one list per
            // order in the same order, so index i of both describes the same order. Columns of
            // select * are read by position, so this depends on the column order of
            // sys_smsUserOrder.
            try
            {
                //开始找到session表中当前后台作业控制台正在操作的用户的账套{可以直接从methodcontext.session中找到 login用户 的 dsname}
                string sql = "select * from Sys_SmsSerialNumber_Employee ";
                // All serial registrations are loaded once and passed to findEmployeeSerial. It
                // appends each new registration to this list, so later orders in the same pass see
                // it.
                IList allEmployeeSmsSerial = session.find(sql);
                //添加1次打开
                if (session.Conn.State == ConnectionState.Closed)
                    session.Conn.Open();
                // datediff counts minute boundaries from now to willSendTime, so < 1 holds for a
                // time within the current minute and for any past time, keeping overdue unsent
                // orders due.
                string smsUserOrderText = "select * from sys_smsUserOrder where datediff(minute,getdate(),willSendTime)<1 and isSended=0";
                IList smsUserOrderIL = session.find(smsUserOrderText);
                // No due order gives no IDs, and the caller goes on to receive; null, on any
                // exception below, makes it skip both sending and receiving for this database.
                if (smsUserOrderIL == null || smsUserOrderIL.Count == 0)
                    return new string[0];
                string[] subs = new string[smsUserOrderIL.Count];
                int iRow = 0;
                foreach (IList sms in smsUserOrderIL)//遍历结果集
                {
                    //该条用户预约短信的ID
                    string idSmsUserOrder = sms[0].ToString();
                    //放入预约短信的ID
                    subs[iRow] = idSmsUserOrder;
                    iRow++;
                    //目的手机号15
                    string curDestinationAdress = sms[1].ToString();
                    //短信内容
                    string curSmsContent = sms[2].ToString().Trim();
                    string curEmployID = sms[4].ToString();
                    string customerContactMan = sms[7].ToString();
                    string otherContactManNOs = sms[8].ToString();
                    //根据的业务员ID获取其员工序列号
                    string curEmployeeSerial = findEmployeeSerial(curEmployID, allEmployeeSmsSerial, session, name);
                    //获取id-- sn 短信内容
                    IList curOrder = new ArrayList();
                    curOrder.Add(curDestinationAdress);
                    curOrder.Add(curSmsContent);
                    curOrder.Add(curEmployID);
                    curOrder.Add(curEmployeeSerial);
                    curOrder.Add(customerContactMan);
                    curOrder.Add(otherContactManNOs);

                    // The order id is stored again at index 6 so the send loop can delete the
                    // order after a successful send.
                    curOrder.Add(sms[0].ToString());
                    curDsCustomBuiltSms.Add(curOrder);
                }
                return subs;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
        #region 根据短信唯一编号获取注册顺序
        /// <summary>
        /// 根据短信唯一编号获取注册顺序
        /// </summary>
        /// <param name="idEmployee"></param>
        /// <param name="allEmployeeSmsSerial"></param>
        /// <returns></returns>
        private string findEmployeeSerial(string idEmployee, IList allEmployeeSmsSerial, DBSession session, string dsName)
        {
            // Each cached row holds the employee id at 0 and the serial at 1. A known employee
            // returns its serial. An unknown one gets a new serial, which is inserted through the
            // session and appended to the cache, so it becomes the last row the next registration
            // counts from.
            if (allEmployeeSmsSerial != null && allEmployeeSmsSerial.Count != 0)
            {
                //选择空表 临时解决方法
                foreach (IList serial in allEmployeeSmsSerial)
                {
                    if (serial[0].ToString().Equals(idEmployee))
                        return serial[1].ToString();

                }
                //不存在，则注册新员工，先获取最后一个
                IList lastOne = (IList)allEmployeeSmsSerial[allEmployeeSmsSerial.Count - 1];
                string lastSerial = lastOne[1].ToString();
                // As in SmsServices, the next serial is the final cached row's serial plus one,
                // five digits: "01001" gives "01002". That serial must parse as an int.
                int curSerial = int.Parse(lastSerial) + 1;
                string newSerial = curSerial.ToString().PadLeft(5, '0');
                string insertSql = "insert into Sys_SmsSerialNumber_Employee values('" + escapeSql(idEmployee) + "','" + escapeSql(newSerial) + "')";
                session.execute(insertSql);
                IList newOne = new ArrayList();
                newOne.Add(idEmployee);
                newOne.Add(newSerial);
                allEmployeeSmsSerial.Add(newOne);
                return newSerial;
            }
            else
            {
                // With no serial rows at all, the first employee gets the database id plus 001: id
                // 01 gives 01001, and the fallback 000 gives 000001.
                string dbID = getDBidByName(dsName);
                string newSerial = dbID + "001";
                //直接插入种子员工 员工
                string insertSql = "insert into Sys_SmsSerialNumber_Employee values('" + escapeSql(idEmployee) + "','" + escapeSql(newSerial) + "')";
                session.execute(insertSql);
                IList newOne = new ArrayList();
                newOne.Add(idEmployee);
                newOne.Add(newSerial);
                allEmployeeSmsSerial.Add(newOne);
                return newSerial;
            }

        }
        #endregion
        #region 
        /// <summary>
        /// 根据现有序列返回其注册ID
        /// </summary>
        /// <param name="curDsName"></param>
        /// <returns></returns>
        private string getDBidByName(string curDsName)
        {
            // Reads smsDB, so it works only after scheduingTasks has loaded the XML in the same
            // run. It returns the trimmed first-child text of the first matching db element, else
            // 000.
            foreach (XmlNode xn in smsDB)
            {

                string dsName = xn.Attributes["dsname"].Value;
                if (dsName == curDsName)
                {
                    XmlNode xnDBID = xn.FirstChild;
                    return xnDBID.InnerText.Trim();
                }
            }
            return "000";
        }
        #endregion
        #endregion

        /// <summary>
        /// Doubles each single quote for use inside a quoted SQL literal; null stays null.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
