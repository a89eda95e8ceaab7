/*
 * Sends birthday greeting emails to customer contacts and registers a scheduled reminder task for
 * each recipient. On each run it cancels and forgets the tasks it scheduled before, then visits
 * each database key. Inside a transaction it reads the send way, advance days, subject, body and
 * SMTP settings from CRM_ParameterConfig, finds contacts whose birthday month and day match today
 * plus the advance days, and builds a salutation for each. For every recipient it sends a mail at
 * once through SendSMTPEMail and also loads an EmailRemindTask into the scheduler at the time read
 * from BirthRemindServices.xml. scheduingTasks logs its failures instead of throwing them.
 */
using System;
using Ufida.T.EAP.Scheduling;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Interface.SoftService;
using System.Xml;
using System.IO;
using System.Text;
using Ufida.T.EAP.Aop.Imp;
using System.Net;
using System.Net.Mail;
using Ufida.T.EAP.Aop.Util;
using System.Collections;
using Ufida.T.EAP.Utils;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// Scheduling unit whose run rebuilds the birthday reminder schedule; the tasks table and the
    /// scheduler live as long as this instance does.
    /// </summary>
    public class BirthEmailRemindSchedulingService : SchedulingUnit
    {
        private ILog log = LogManager.GetLogger("生日邮件提醒调度服务");
        /// <summary>
        /// 调度对象,可通过scheduler.cancelAll();进行制停
        /// </summary>
        private Scheduler scheduler = new Scheduler();

        //内存hash表，用于管理任务的调度时间是否要更改，是否有新的调度等等
        private Hashtable tasks = new Hashtable();

        #region 实现父类的方法 run
        /// <summary>
        /// 实现父类的方法 run
        /// </summary>
        public override void run()
        {
            //先遍历取消调度
            foreach (EmailRemindTask task in tasks.Values)
            {
                // Every task is cancelled before the table is cleared, so the Contains check below
                // treats each recipient as new and a rerun reloads tasks with the current
                // settings.
                task.Cancel();
            }
            tasks.Clear();
            // The schedule is rebuilt from the databases on every run, so parameter changes take
            // effect at the next run.
            scheduingTasks();
        }

        #endregion

        #region  为生日邮件提醒添加任务调度
        /// <summary>
        /// 为生日邮件提醒添加任务调度
        /// </summary>
        private void scheduingTasks()
        {
            try
            {
   

                // Iterates a shallow copy of the shared connection table, so entries added or
                // removed elsewhere during the loop do not disturb the enumeration.
                Hashtable dbInfos = (Hashtable)Ufida.T.EAP.Dal.DBConnectionFactory.DBInfos.Clone();
                foreach (string key in dbInfos.Keys)
                {

                    DBSession db = DBSessionFactory.getDBSession(key);
                    // A key with no session is skipped before any transaction is opened.
                    if (db == null)
                    {
                        continue;
                    }
                    // One transaction per database: it is committed after the recipients are
                    // processed, rolled back if an exception escapes, and ended in the finally
                    // block in every case, including after a continue.
                    db.beginTransaction();
                    try
                    {
                        //启用查询SQL
                        int before_day = 0;
                        // Defaults used when a parameter row is missing: port 25, zero advance
                        // days, and null for the texts and SMTP settings.
                        string smtpServer=null, fromemail=null, title=null, content = null, smtpPassword = null;
                        string[] toEmails = null;
                        string queryDay = null, sendWay = null;
                        int port = 25;
                        string smtpUser = null;
                        // Each query reads one parameter by its code; the loops below keep the
                        // value of the last row returned.
                        string seachSql1 = "select paraValue from CRM_ParameterConfig where paraCode='CRM065'";
                        string seachSql2 = "select paraValue from CRM_ParameterConfig where paraCode='CRM066'";
                        string seachSql3 = "select paraValue from CRM_ParameterConfig where paraCode='CRM011'";
                        string seachSql4 = "select paraValue from CRM_ParameterConfig where paraCode='CRM019'";
                        string seachSql5 = "select paraValue from CRM_ParameterConfig where paraCode='CRM067'";
                        string seachSql6 = "select paraValue from CRM_ParameterConfig where paraCode='CRM068'";
                        string seachSql7 = "select paraValue from CRM_ParameterConfig where paraCode='CRM069'";
                        string seachSql8 = "select paraValue from CRM_ParameterConfig where paraCode='CRM070'";
                        string seachSql9 = "select paraValue from CRM_ParameterConfig where paraCode ='CRM063'";



                        // The send way is read first, because it decides whether any other work
                        // for this database is needed.
                        UFDataTable resultTable9 = db.search(seachSql9);
                        if (resultTable9 != null && resultTable9.Count > 0)
                        {
                            for (int i = 0; i < resultTable9.Count; i++)
                            {
                                UFDataRow row3 = resultTable9[i];
                                sendWay = (row3.GetValue("paraValue")).ToString();
                            }
                        }

                        // Only the send ways EMAIL and SMS:EMAIL go on to mail; any other value
                        // moves to the next database without a commit.
                        if (!(sendWay.Equals("SMS:EMAIL")))
                        {
                            if (!(sendWay.Equals("EMAIL")))
                            {
                                continue;
                            }
                        }
                        //查出提前天数
                        UFDataTable resultTable = db.search(seachSql1);
                        if (resultTable != null && resultTable.Count > 0)
                        {
                            for (int i = 0; i < resultTable.Count; i++)
                            {
                                UFDataRow row = resultTable[i];
                                // The advance-day value must parse as an integer; otherwise
                                // int.Parse throws, the outer catch rolls back, and this database
                                // is skipped.
                                before_day = int.Parse((row.GetValue("paraValue")).ToString());
                            }
                        }

                        //计算相当天的日期时间
                        DateTime getDateTime = new DateTime();
                        // AddDays handles month and year roll-over, so a before_day of 3 near the
                        // end of a month yields a day in the next month; a before_day of 0 matches
                        // today's birthdays.
                        getDateTime = DateTime.Now.AddDays(before_day);
                        //转换成查询格式的日期时间
                        queryDay = String.Format("{0:MM-dd}", getDateTime);
                        //生日查询
                        string seachSql = "select email from CRM_CustomerContactMan where convert(char(5),contactManBirthDay,110) = '" + queryDay + "'";
                 

                        UFDataTable resultTable1 = db.search(seachSql2);
                      
                        if (resultTable1 != null && resultTable1.Count > 0)
                        {
                            for (int i = 0; i < resultTable1.Count; i++)
                            {
                                UFDataRow row1 = resultTable1[i];
                                title = (row1.GetValue("paraValue")).ToString();
                            }
                        }
                        UFDataTable resultTable2 = db.search(seachSql3);
                       
                        if (resultTable2 != null && resultTable2.Count > 0)
                        {
                            for (int i = 0; i < resultTable2.Count; i++)
                            {
                                UFDataRow row2 = resultTable2[i];
                                content = (row2.GetValue("paraValue")).ToString();
                            }
                        }  
                      
                           //发件邮箱
                        UFDataTable resultTable3 = db.search(seachSql4);
                     
                        if (resultTable3 != null && resultTable3.Count > 0)
                        {
                            for (int i = 0; i < resultTable3.Count;i++ )
                            {
                                UFDataRow row3 = resultTable3[i];
                                fromemail = (row3.GetValue("paraValue")).ToString();
                            }
                        }

                           //查出邮箱服务器
                        UFDataTable resultTable4 = db.search(seachSql5);
                        if (resultTable4 != null && resultTable4.Count > 0)
                        {
                            for (int i = 0; i < resultTable4.Count; i++)
                            {
                                UFDataRow row4 = resultTable4[i];
                                smtpServer = (row4.GetValue("paraValue")).ToString();
                            }
                        }

                             //查出端口
                        UFDataTable resultTable5 = db.search(seachSql6);
                        if (resultTable5 != null && resultTable5.Count > 0)
                        {
                            for (int i = 0; i < resultTable5.Count; i++)
                            {
                                UFDataRow row5 = resultTable5[i];
                                port = int.Parse((row5.GetValue("paraValue")).ToString());
                            }
                        }

                             //查出SMTP用户
                        UFDataTable resultTable6 = db.search(seachSql7);
                        if (resultTable6 != null && resultTable6.Count > 0)
                        {
                            for (int i = 0; i < resultTable6.Count; i++)
                            {
                                UFDataRow row6 = resultTable6[i];
                                smtpUser = (row6.GetValue("paraValue")).ToString();
                            }
                        }

                             //查出SMTP密码
                        UFDataTable resultTable7 = db.search(seachSql8);

                        if (resultTable7 != null && resultTable7.Count > 0)
                        {
                            for (int i = 0; i < resultTable7.Count; i++)
                            {
                                UFDataRow row7 = resultTable7[i];
                                smtpPassword = (row7.GetValue("paraValue")).ToString();
                            }
                        }

                        // An empty value or one fixed stored value means no password; any other
                        // value is passed through EncryptUtils.DecodeBase64 before use.
                        if (smtpPassword == null || smtpPassword.Length == 0 || smtpPassword.Equals("22B7715AC000"))
                        {
                            smtpPassword = string.Empty;
                        }
                        else
                        {
                            smtpPassword = EncryptUtils.DecodeBase64(smtpPassword);
                        }
                        // The mail text is the subject parameter, two spaces, then the body
                        // parameter; SendSMTPEMail sets its own fixed subject line, so title
                        // appears only inside the body.
                        String message = title + "  " + content;  //邮件内容


                        //邮件收件人

                        IList recipientRows = db.find(seachSql);
                        // Each row from db.find is itself a list whose first column is the email
                        // address; when no contact has a birthday on that day, the database is
                        // skipped, again without a commit.
                        if (recipientRows.Count > 0)
                        {
                            toEmails = new string[recipientRows.Count];
                            for (int i = 0; i < recipientRows.Count; i++)
                            {
                                IList recipientRow = (IList)recipientRows[i];
                                toEmails[i] = Convert.ToString(recipientRow[0]);
                            }
                        }
                        else continue;

                        //读配置文件（scheduling），以便自动设定调度的时间
                        try
                        {
                            // The schedule time is the time attribute of the first service element
                            // in this file; a missing file, element or attribute throws and is
                            // caught below, which also skips every send for this database.
                            String cfgpath = Constants.getAbsolutePath("/config/BirthRemindServices.xml");
                            XmlDocument xmlDoc = new XmlDocument();
                            // With no resolver, the XML loader does not fetch external resources
                            // such as DTDs that the file refers to.
                            xmlDoc.XmlResolver = null;
                            StringBuilder strbuilder = new StringBuilder("");

                            using (StreamReader sr = new StreamReader(cfgpath, System.Text.Encoding.GetEncoding("GB2312")))
                            {
                                string line;
                                // The file is read as GB2312 and its lines are joined without
                                // separators before parsing.
                                while ((line = sr.ReadLine()) != null)
                                {
                                    strbuilder.Append(line);
                                }
                            }
                            xmlDoc.LoadXml(strbuilder.ToString());
                            XmlElement root = xmlDoc.DocumentElement;
                            XmlNodeList productNodes = root.GetElementsByTagName("service");
                            String cfgTime = productNodes[0].Attributes["time"].Value;

                            string[] salutations = null;
                            String contactSql = null;
                            // Salutations are built only when recipients exist; the recipient
                            // check above has already skipped the database otherwise.
                            if (toEmails != null && toEmails.Length > 0)
                            {
                                salutations = new string[toEmails.Length];
                                for (int i = 0; i < toEmails.Length; i++)
                                {
                                    // Quotes in the address are doubled before it goes into the
                                    // SQL literal; when several contacts share an address, the
                                    // first row returned supplies the name.
                                    contactSql = "select contactManCallName,name,contactManGender from CRM_CustomerContactMan where email = '" + toEmails[i].Replace("'", "''") + "'";
                                    UFDataTable rt = db.search(contactSql);
                                    if (rt != null)
                                    {
                                        if (rt.Count > 0)
                                        {
                                            UFDataRow row = rt[0];
                                            string[] contact = new string[3];
                                            // Null columns become empty strings before the gender
                                            // mapping and the choice of salutation below.
                                            if (row.GetValue("contactManCallName") != null)
                                                contact[0] = (row.GetValue("contactManCallName")).ToString();
                                            else
                                                contact[0] = string.Empty;
                                            if (row.GetValue("contactManGender") != null)
                                                contact[1] = (row.GetValue("contactManGender")).ToString();
                                            else
                                                contact[1] = string.Empty;
                                            if (row.GetValue("name") != null)
                                                contact[2] = (row.GetValue("name")).ToString();                                          
                                            else
                                                contact[2] = string.Empty;  

                                            // Female and Male are replaced by the Chinese
                                            // honorifics for madam and sir; any other gender text
                                            // is appended as stored.
                                            if(contact[1]=="Female") {
                                                contact[1]="女士";
                                            }else if(contact[1] == "Male") {
                                                contact[1]="先生";
                                             }

                                            // A call name wins. Otherwise the salutation is the
                                            // name followed by the honorific. With no contact row,
                                            // salutations[i] stays null and the text starts with ":  ".
                                            if (contact[0] != string.Empty && contact[0].Length > 0)
                                            {
                                                salutations[i] = contact[0];
                                            }
                                            else
                                            {

                                                // Example: name Wang, gender Male and no call name
                                                // give "Wang先生".
                                                salutations[i] = contact[2]+contact[1];
                                            }

                                        }
                                    }
                                    
                                }
                            }




                            // Relies on salutations having the same length as toEmails; both were
                            // sized from the recipient list above.
                            for (int i = 0; i < toEmails.Length; i++)
                            {
                              
                                String[] Email = new string[1];
                                Email[0] = toEmails[i];
                              
                                //启动调度任务，设置时间点和任务
                                EmailRemindTask emailTask = new EmailRemindTask();
                                // The recipient address is the task id, so the table keeps one
                                // task per address. A repeated address is loaded into the
                                // scheduler only once.
                                emailTask.Id = Email[0].ToString();
                                emailTask.SmtpServer = smtpServer;   //smtpServer
                                emailTask.Port = port;  //port端口
                                emailTask.Fromemail = fromemail; //fromemail  发件人地址
                                emailTask.Message = salutations[i] + ":  " + message;  //message
                                emailTask.SmtpUser = smtpUser;
                                emailTask.SmtpPassword = smtpPassword;
                                emailTask.ToEmails = Email;
                                
                                log.Info("EmailRemind scheduling task 生日邮件提醒  time:" + cfgTime);
                                // A duplicate address only skips this block; the immediate send
                                // below still runs once for each occurrence.
                                if (!tasks.Contains(emailTask.Id))
                                {
                                    SchedulingLoadWorker.loadTaskToScheduingPool(scheduler, emailTask, cfgTime);
                                    tasks.Add(emailTask.Id, emailTask);
                                }

                             //定义发件人邮箱 邮件地址 以及邮箱授权码
                                // A failed send is logged, and the other recipients still go on.
                                try
                                {
                                    // Each run sends the greeting immediately, as well as
                                    // scheduling it for cfgTime.
                                    SendSMTPEMail(smtpServer, port, fromemail,  salutations[i] + ":  " + message, smtpUser, smtpPassword, Email);
                                }
                                catch (Exception e)
                                {
                                    log.Warn("BirthEmailRemindSchedulingService Error : " + e.Message);
                                }

                         
                         
                            }
                        }
                        catch (Exception e)
                        {
                            // An error while reading the configuration or building the tasks lands
                            // here; it is only logged, so the transaction is still committed.
                            log.Warn("BirthEmailRemindSchedulingService Error : " + e.Message);
                        }

                        if (message == null || toEmails ==null)
                        {
                            return;
                        }

                        // Every statement above is a select, so the commit closes the transaction
                        // normally rather than saving changes.
                        db.commit();
                    }

                    catch (Exception ex)
                    {
                        log.Warn(ex.Message);
                        // Rollback follows any exception not caught inside, such as a failed
                        // integer parse or a failed query.
                        db.rollback();
                    }
                    finally
                    {
                        db.endTransaction();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside a single database, such as cloning the connection table, are
                // logged and end this run.
                log.Warn(e.Message);
            }
            finally
            {
            }
        }
        #endregion

        //接口
        public static void SendSMTPEMail(string strSmtpServer, int port, string strFrom, string strBody, string strUser, string strPwd, params string[] strto)
        {
            // Sends one message per non-empty address, each over its own SmtpClient with a single
            // To address; the first send failure propagates to the caller, and the remaining
            // addresses in this call are not tried.
            try
            {
                for (int i = 0; i < strto.Length; i++)
                {
                    if (!string.IsNullOrEmpty(strto[i]))
                    {
                        using (SmtpClient client = new SmtpClient(strSmtpServer, port))
                        using (MailMessage msg = new MailMessage(strFrom, strto[i]))
                        {
                            // The subject is fixed; the body is sent as UTF-8 with IsBodyHtml set,
                            // so the configured content is treated as HTML.
                            msg.Subject = "生日祝贺！";
                            msg.Body = strBody;
                            msg.BodyEncoding = System.Text.Encoding.UTF8;
                            msg.IsBodyHtml = true;
                            // Credentials are set on every send, even when the user and password
                            // are null or empty.
                            client.Credentials = new NetworkCredential(strUser, strPwd);
                            client.Send(msg);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }

        }
    }
}
