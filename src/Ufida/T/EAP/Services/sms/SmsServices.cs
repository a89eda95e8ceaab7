/*
 * Stores, reads and moves SMS data in the database, and uses an SMS gateway client to send and
 * receive messages. The SQL helpers open a DBSession per call, wrap writes in a transaction, log
 * and rethrow failures, and close the session afterwards. Receiving logs into the gateway with
 * settings from CRM_ParameterConfig and pulls messages in batches. It then splits them among data
 * sources by the first two characters of each message's serial number, mapped through the db nodes
 * of SMSConfig.xml, and inserts them into each source's receive box. Sending checks the balance,
 * gets a per-employee serial number, sends every content to every recipient group, then records
 * the send box and per-employee statistics.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Text;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.Interface.sms;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Utils;
using UFmobileClientLib;
using Ufida.T.EAP.Logging;

namespace Ufida.T.EAP.Services.sms
{
    /// <summary>
    /// Implements ISmsService and holds no state besides the logger. Each call opens and closes its
    /// own sessions and gateway clients.
    /// </summary>
    public class SmsServices : ISmsService
    {
        /// <summary>
        /// Used by every method to record exception messages before they are rethrown or swallowed.
        /// </summary>
        private ILog log = LogManager.GetLogger("SmsServices");

        public SmsServices()
        {
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside the SQL string literals built by
        /// concatenation, e.g. O'Neil becomes O''Neil. Null is returned unchanged and concatenates
        /// as an empty string.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Runs one caller-built statement in its own transaction; on failure it logs, rolls back
        /// and rethrows the caught exception. sendNewSms and getCurUserSerialNumber route their
        /// inserts through here, so each of those inserts commits independently.
        /// </summary>
        public void createBySql(string sql)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                session.execute(sql);
                session.commit();
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                session.rollback();
                throw errorException;
            }
            finally
            {
                session.close();
            }
          
        }

        /// <summary>
        /// Same transaction pattern as createBySql, but a failure surfaces as a new Exception with
        /// a fixed message, so the cause is visible only in the log.
        /// </summary>
        public void updateBySql(string sql)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                session.execute(sql);
                session.commit();
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                session.rollback();
                throw new Exception("更新失败");
            }
            finally
            {
                session.close();
            }
           
        }

        /// <summary>
        /// Same pattern as updateBySql, with its own fixed message for delete failures.
        /// </summary>
        public void delBySql(string sql)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                session.execute(sql);
                session.commit();
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                session.rollback();
                throw new Exception("删除失败");
            }
            finally
            {
                session.close();
            }
            
        }

        /// <summary>
        /// Runs a query without a transaction and returns the session's result list as is. As the
        /// indexing elsewhere in this class shows, each row is itself an IList of column values.
        /// </summary>
        public IList getSmsBySql(string sql)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                IList list = session.find(sql);
                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }

        /// <summary>
        /// objectName picks the table and sent flag: TempSendBox reads unsent send-box rows,
        /// SendedBox reads sent ones, and any other name reads the receive box.
        /// </summary>
        public IList getSmsByID(string objectName, string ID)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                IList list = new ArrayList();
                string sql;
                if (objectName == "TempSendBox")
                {
                    sql = "select id,CustomerContactMan,OtherContactManNOs,idEmployee,sendDatetime,smsContents from Sys_SmsSendBox where issended=0 and id='" + escapeSql(ID) + "'";
                }
                else if (objectName == "SendedBox")
                {
                    sql = "select id,CustomerContactMan,OtherContactManNOs,idEmployee,sendDatetime,smsContents from Sys_SmsSendBox where issended=1 and id='" + escapeSql(ID) + "'";
                }
                else
                {
                    sql = "select id,idCustomerContactMan,idemployee,receiveDataTime,isReaded,smsContents from Sys_SmsReceiveBox where id='" + escapeSql(ID) + "'";
                }
                // Only the first matching row is returned, as its column list; when nothing
                // matches, the caller gets an empty list rather than null.
                IList targetList = session.find(sql);
                if (targetList.Count != 0)
                {
                    list = (IList)targetList[0];
                }
                
                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }

        /// <summary>
        /// Lists one user's messages for a box. TempSendBox and SendedBox filter the send box by
        /// issended 0 or 1, ReceiveBox reads received messages, and any other value lists the
        /// user's unsent rows from Sys_SmsUserOrder.
        /// </summary>
        public IList getAllSms(string objectName,string CurUserID)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql;
                if (objectName == "TempSendBox")
                {
                    sql = "select a.id,a.CustomerContactMan,a.OtherContactManNOs,b.name,a.sendDatetime,a.smsContents from Sys_SmsSendBox a inner join CRM_Employee b on a.idEmployee=b.id where issended=0 and idEmployee='" + escapeSql(CurUserID) + "'";
                }
                else if (objectName == "SendedBox")
                {
                    sql = "select a.id,a.CustomerContactMan,a.OtherContactManNOs,b.name,a.sendDatetime,a.smsContents from Sys_SmsSendBox a inner join CRM_Employee b on a.idEmployee=b.id where issended=1 and idEmployee='" + escapeSql(CurUserID) + "'";
                }
                else if (objectName=="ReceiveBox")
                {
                    // The union covers the three senderType values written by saveNewSms. Type 1
                    // joins the sender to CRM_Employee, 0 joins it to CRM_CustomerContactMan, and
                    // 2 shows the stored number itself because no sender was matched. Each branch
                    // labels the sender kind and turns isreaded into a read/unread text.
                    sql = " select a.id,b.name, c.name,a.receiveDataTime,case isreaded when 0 then '未读' else '已读' end   as state,senderType= '业务员' , a.smsContents from Sys_SmsReceiveBox a left join CRM_Employee b  on a.idCustomerContactMan=b.id inner join CRM_Employee c on a.idemployee=c.id   where a.senderType=1 and idEmployee='" + escapeSql(CurUserID) + "'  union  select a.id,b.name, c.name,a.receiveDataTime,case isreaded when 0 then '未读' else '已读' end   as state, senderType='联系人',a.smsContents from Sys_SmsReceiveBox a inner join CRM_CustomerContactMan   b on a.idCustomerContactMan=b.id inner join CRM_Employee c on   a.idemployee=c.id where a.senderType=0 and idEmployee='" + escapeSql(CurUserID) + "'  union   select a.id,a.idCustomerContactMan ,c.name,a.receiveDataTime,case isreaded when 0 then '未读' else '已读' end   as state, senderType= '未知' ,a.smsContents from Sys_SmsReceiveBox a   left join CRM_Employee c on   a.idemployee=c.id where a.senderType=2 and idEmployee='" + escapeSql(CurUserID) + "' ";
                }
                else
                {
                    sql = "select a.id ,a.receiver1,a.receiver2,a.willsendtime,b.name,a.ordertime,content from Sys_SmsUserOrder a left join crm_Employee b on a.orderEmployee=b.id where isSended=0  and a.orderEmployee='" + escapeSql(CurUserID) + "'";
                }
                IList list = session.find(sql);
                
                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }


        /// <summary>
        /// Sets isReaded for one received message without beginTransaction/commit, unlike the other
        /// writers. readState is an int, so it is concatenated directly.
        /// </summary>
        public void modifyReadState(string smsID, int readState)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql = "update Sys_SmsReceiveBox set isReaded=" + readState + " where id='" + escapeSql(smsID) + "'";
                session.execute(sql);
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }

        /// <summary>
        /// Returns "Admin" when no employee row matches. Otherwise it returns the third column of
        /// select *, so the result depends on CRM_Employee's column order.
        /// </summary>
        public string getCurUserNameByID(string CurID)
        {
            string CurName = "Admin";
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql = "select * from CRM_Employee where id='" + escapeSql(CurID) + "'";
                IList sourceList = session.find(sql);
                if (sourceList.Count != 0)
                {
                    IList list = (IList)sourceList[0];
                    CurName = list[2].ToString();
                }
                return CurName;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
                
            }
        }

        /// <summary>
        /// Inserts by position without a column list, so sys_SmsTemplate must take exactly these
        /// two values, id then content.
        /// </summary>
        public void creatrSmsTemplate(string id, string content)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                string sql = "insert into sys_SmsTemplate values('" + escapeSql(id) + "','" + escapeSql(content) + "')";
                session.execute(sql);
                session.commit();
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                session.rollback();
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }


        /// <summary>
        /// Deletes a template by id in its own transaction; an absent id simply affects no rows.
        /// </summary>
        public void delSmsTemplateByID(string TemplateID)
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                session.beginTransaction();
                string sql = "delete from sys_SmsTemplate where id='" + escapeSql(TemplateID) + "'";
                session.execute(sql);
                session.commit();
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                session.rollback();
                throw errorException;
            }
            finally
            {
                session.close();
            }
        }

        /// <summary>
        /// Returns every template row, unfiltered.
        /// </summary>
        public IList getAllSmsTemplate()
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql = "select * from sys_SmsTemplate";
                IList list = session.find(sql);

                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;
            }
            finally
            {
               
            }

        }

        /// <summary>
        /// Returns the paravalue rows for CRM040 and CRM041, which autoReceiveNewSms and sendNewSms
        /// read as the registration id and the password. There is no order by here, so row order is
        /// up to the database.
        /// </summary>
        public IList getSmsComPanyRegeditMes()
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql = "select paravalue  from CRM_ParameterConfig where paracode in ('CRM041','CRM040')";
                IList list = session.find(sql);
                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                throw errorException;

            }
            finally
            {

            }
        }

        /// <summary>
        /// Returns the single-column paravalue rows for parameter code CRM048.
        /// </summary>
        public IList getSmsReceiveInterval()
        {
            DBSession session = DBSessionFactory.getDBSession();
            try
            {
                string sql = "select paravalue  from CRM_ParameterConfig where paracode='CRM048'";
                IList list = session.find(sql);
                return list;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                   throw errorException;
            }
            finally
            {

            }
        }
        
        /// <summary>
        /// Delegates to UserDataPower.GetCustomerIDSql and returns its SQL text.
        /// </summary>
        public string getCurUserPower()
        {
            return UserDataPower.GetCustomerIDSql();
        }

        /// <summary>
        /// Pulls all waiting messages from the gateway using the current data source's settings and
        /// distributes them to every configured data source. It returns how many new messages the
        /// current user received in the current data source. Negative codes from autoReceiveNewSms
        /// pass straight through; any exception is logged and gives 0.
        /// </summary>
        public int receiveNewSms(string curDsName, string curUserID)
        {
            try
            {
                string path = Constants.getAbsolutePath("/config/SMSConfig.xml");
                XmlDocument xmlDoc = new XmlDocument();
                // Stops the document from resolving external resources while it loads.
                xmlDoc.XmlResolver = null;

                xmlDoc.Load(path);
                XmlElement root = xmlDoc.DocumentElement;
                // Each db node maps a dsname attribute to the two-character serial block that
                // getNewSmsByDsName filters on.
                XmlNodeList xmlNodeList = root.GetElementsByTagName("db");

                IList allDsAllSmsList = new ArrayList();
                // allDsAllSmsList is filled in place through ref. The returned count is the
                // gateway's total, which can include messages whose read was skipped.
                int receiveSmsCount = this.autoReceiveNewSms(curDsName, ref allDsAllSmsList);
                if (receiveSmsCount <= 0)
                {
                    return receiveSmsCount;
                }

                if (allDsAllSmsList == null || allDsAllSmsList.Count == 0)
                {
                    return 0;
                }

                // Iterates over a copy of the data-source table, so the loop works on a fixed set
                // of names.
                Hashtable allDsID = (Hashtable)DBConnectionFactory.DBInfos.Clone();

                foreach (string dsName in allDsID.Keys)
                {
                    //取得该数据库的所有未收短信
                    IList allNewSmsByDsName = this.getNewSmsByDsName(dsName, xmlNodeList, allDsAllSmsList);
                    if (allNewSmsByDsName == null || allNewSmsByDsName.Count == 0)
                    {                        
                        continue;
                    }
                    string[][] employeeAllSms = null;
                    // employeeAllSms comes back as [employeeID, countText] pairs, one per employee
                    // of dsName.
                    this.saveNewSms(dsName, allNewSmsByDsName, ref employeeAllSms);
                    if (employeeAllSms == null || employeeAllSms.Length == 0)
                    {
                        continue;
                    }
                    // Only the current data source's counts are consulted. The first entry for
                    // curUserID with a nonzero count is returned, e.g. the pair ["E1","3"] with
                    // curUserID E1 gives 3.
                    if (dsName.Equals(curDsName))
                    {
                        foreach (string[] temp in employeeAllSms)
                        {
                            int tempValue = int.Parse(temp[1]);
                            if (tempValue != 0)
                            {
                                string tempID = temp[0];
                                if (tempID.Equals(curUserID))
                                {
                                    return tempValue;
                                }
                            }
                        }
                    }
                }
                return 0;
            }
            catch(Exception errorException)
            {
                this.log.Warn(errorException.Message);
            }
            return 0;
            
        }

        /// <summary>
        /// Logs into the gateway and collects every waiting message into allDsNewSmsList as [to,
        /// from, time, text, msgID]. Returns the total count reported by the gateway, or -1 when
        /// required settings are empty, -2 to -4 for login results -1 to -3, and 0 when dsName has
        /// no session. The client is logged out on every path.
        /// </summary>
        private int autoReceiveNewSms(string dsName, ref IList allDsNewSmsList)
        {
            int ret = 0;
            UFmobileClientLib.SMS smsClient = new SMSClass();
            try
            {
                // Ordered by paracode, so rows map by index: 0 CRM040 registration id, 1 CRM041
                // password, 2 CRM042 agent mode, 3 CRM043 gateway URL, 4 CRM044 agent server, 5
                // CRM045 agent port, 6 CRM046 agent user, 7 CRM047 agent password. A missing code
                // shifts every later index.
                string sql = "select paraValue  from CRM_ParameterConfig where paracode in ('CRM040','CRM041','CRM042','CRM044','CRM047','CRM043','CRM046','CRM045') order by paracode";
                DBSession session = DBSessionFactory.getDBSession(dsName);
                if (session == null) return 0;
                IList temp = session.find(sql);
                // The session is closed right after the read, before any gateway call.
                session.close();

                //用户名固定写admin
                string smsUserName = "admin";

                IList smsPWDList = (IList)temp[1];
                string smsPWD = smsPWDList[0].ToString();

                IList smsRegIDList = (IList)temp[0];
                string smsRegID = smsRegIDList[0].ToString();
                // An empty value, or one equal to the literal compared here, becomes empty; any
                // other stored value is Base64-decoded before use.
                if (smsRegID == null || smsRegID.Length == 0 || smsRegID.Equals("22B7715AC000"))
                {
                    smsRegID = string.Empty;
                }
                else
                {
                    smsRegID = EncryptUtils.DecodeBase64(smsRegID);
                }

                IList gatewayUrlList = (IList)temp[3];
                string gatewayUrl = gatewayUrlList[0].ToString();

                IList isUseAgentList = (IList)temp[2];
                int isUseAgent = 0;
                // Agent mode is on only when the stored value is exactly "proxy".
                if (isUseAgentList[0].ToString().Equals("proxy"))
                {
                    isUseAgent = 1;
                }

                IList agentServerList = (IList)temp[4];
                string agentServer = agentServerList[0].ToString();

                IList nAgentPortList = (IList)temp[5];
                string agentPort = nAgentPortList[0].ToString();

                IList agentUserList = (IList)temp[6];
                string agentUser = agentUserList[0].ToString();

                IList agentPWDList = (IList)temp[7];
                string agentPWD = agentPWDList[0].ToString();
                // Same empty/literal handling and Base64 decoding as the registration id.
                if (agentPWD == null || agentPWD.Length == 0 || agentPWD.Equals("22B7715AC000"))
                {
                    agentPWD = string.Empty;
                }
                else
                {
                    agentPWD = EncryptUtils.DecodeBase64(agentPWD);
                }

                // Password and gateway URL are always required, and in agent mode the server and
                // port are required too. A missing one gives -1 before any gateway call.
                if (smsPWD.Length == 0 || gatewayUrl.Length == 0)
                {
                    return -1;
                }
                if (isUseAgent == 1)
                {
                    if (agentServer.Length == 0 || agentPort.Length == 0)
                    {
                        return -1;
                    }
                }

                smsClient.SetGatewayUrl(gatewayUrl);

                if (isUseAgent == 1)
                {
                    // The port text must be an integer; otherwise int.Parse throws and the catch
                    // returns the count so far, which is 0 at this point.
                    int nAgentPort = int.Parse(agentPort);
                    smsClient.SetAgentParam(isUseAgent, agentServer, nAgentPort, agentUser, agentPWD);
                }
                // An empty registration id also makes int.Parse throw here, giving 0 through the
                // catch.
                int i_comppanyID = int.Parse(smsRegID);
                int iret = smsClient.Login(smsUserName, smsPWD, i_comppanyID);
                // Login results -1, -2 and -3 become -2, -3 and -4, so they stay apart from the -1
                // used for missing settings.
                if (iret < 0)
                {
                    if (iret == -1) return -2;
                    else if (iret == -2) return -3;
                    else if (iret == -3) return -4;
                }

                float fbalance = 0;
                smsClient.GetSmsBalance(ref fbalance);

                // Reads in batches of up to 80, and a batch under 80 means the gateway is drained.
                // For example, 200 waiting messages arrive as 80, 80 and 40, ending with ret at
                // 200.
                while (true)
                {
                    int iCount = smsClient.ReceiveSms(80);
                    string strErr = "";
                    smsClient.GetLastError(ref strErr);

                    // A negative batch count ends the loop and returns what was already counted.
                    if (iCount < 0) return ret;

                    // ret adds the whole batch count, even for messages whose read is skipped
                    // below.
                    ret = ret + iCount;

                    for (int i = 0; i < iCount; i++)
                    {
                        string fm = "", to = "", time = "", msgID = "", msg = "";
                        int readResult = smsClient.ReadSms(ref fm, ref to, ref time, ref msgID, ref msg);

                        // A read result of -1 skips that message, while -3 stops reading the
                        // current batch.
                        if (readResult == -1) continue;
                        if (readResult == -3) break;

                        IList newSmsInfo = new ArrayList();
                        // Order matters, because getNewSmsByDsName and saveNewSms read index 0
                        // (the recipient field) as the serial number, 1 as sender, 2 as time, 3 as
                        // text and 4 as message id.
                        newSmsInfo.Add(to);
                        newSmsInfo.Add(fm);
                        newSmsInfo.Add(time);
                        newSmsInfo.Add(msg);
                        newSmsInfo.Add(msgID);

                        allDsNewSmsList.Add(newSmsInfo);
                    }

                    if (iCount < 80)
                    {
                        break;
                    }
                }
                return ret;
            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
                return ret;
            }
            finally
            {
                smsClient.Logout();
            }
        }

        /// <summary>
        /// Inserts this data source's new messages into sys_SmsReceiveBox and counts them per
        /// owning employee. employeeAllSms is replaced with one [id, "0"] pair per CRM_Employee
        /// row, and stays null when dsName has no session. An error on one message is logged and
        /// the rest continue.
        /// </summary>
        private void saveNewSms(string DsName, IList allNewSmsByDsName, ref string[][] employeeAllSms)
        {
            DBSession session = DBSessionFactory.getDBSession(DsName);
            if (session == null)
            {
                return;
            }
            try
            {
                string getAllEmployeeSql = "select id from CRM_Employee where 1=1";
                IList employeeIDList = session.find(getAllEmployeeSql);
                employeeAllSms = new String[employeeIDList.Count][];
                for (int k = 0; k < employeeAllSms.Length; k++)
                {
                    IList temp = (IList)employeeIDList[k];
                    employeeAllSms[k] = new string[2];
                    employeeAllSms[k][0] = temp[0].ToString();
                    employeeAllSms[k][1] = "0";
                }
                foreach (IList newSms in allNewSmsByDsName)
                {
                    string ID = TGuid.NewGuid();                  
                    string fromNumber = newSms[1].ToString();
                    string fromNumber11 = string.Empty;
                    int senderType = 0;

                    string serialNumer = newSms[0].ToString();
                    string toTime = newSms[2].ToString();
                    string msg = newSms[3].ToString();
                    string msgID = newSms[4].ToString();
                    // Keeps only the last 11 characters to match stored mobile numbers, e.g. a
                    // 13-character number loses its first two characters. Shorter numbers are used
                    // as they are.
                    if(fromNumber.Length>11)
                    {
                        fromNumber11 = fromNumber.Substring(fromNumber.Length - 11);
                    }
                    else
                    {
                        fromNumber11 = fromNumber;
                    }

                    // Contact men take precedence: when the number matches a
                    // CRM_CustomerContactMan row, that id comes back with senderType 0; otherwise
                    // the CRM_Employee match comes back with 1.
                    string getSenderIDSql = "if exists(select * from CRM_CustomerContactMan where mobileTeleNumber='" + escapeSql(fromNumber11) + "') select id,0 as senderType from CRM_CustomerContactMan where mobileTeleNumber='" + escapeSql(fromNumber11) + "'else select id,1 as senderType from CRM_Employee where mobileTeleNumber='" + escapeSql(fromNumber11) + "'";
                    IList getSenderIDSqlList = session.find(getSenderIDSql);

                    // On a match, the stored sender is the matched id. With no match, senderType
                    // is 2 and the trimmed number itself is stored, which the ReceiveBox query
                    // then shows directly.
                    if (getSenderIDSqlList != null && getSenderIDSqlList.Count != 0)
                    {
                        IList temp = (IList)getSenderIDSqlList[0];
                        fromNumber11 = temp[0].ToString();

                        if (temp[1].ToString().Equals("1"))
                        {
                            senderType = 1;
                        }
                    }
                    else
                    {
                        senderType = 2;
                    }

                    //取得该序列号是谁的
                    string getSerialMadeBySql = "select idEmployee from Sys_SmsSerialNumber_Employee where smsSerialNumber='" + escapeSql(serialNumer) + "'";
                    // The message's serial number identifies the employee it belongs to through
                    // Sys_SmsSerialNumber_Employee.
                    IList serialNumerMadeByList = session.find(getSerialMadeBySql);
                    // With no owner, a fresh GUID is stored; it matches no employee, so no count
                    // is raised.
                    string serialNumerMadeBy = TGuid.NewGuid();
                    if (serialNumerMadeByList != null && serialNumerMadeByList.Count != 0)
                    {
                        IList temp = (IList)serialNumerMadeByList[0];
                        serialNumerMadeBy = temp[0].ToString();
                    }
                    // This per-message try logs a failed insert and moves on to the next message.
                    // The owner's count rises only after a successful insert.
                    try
                    {
                        //将新信息添加到Sys_SmsReceiveBox中
                        string insertSql = @" insert into sys_SmsReceiveBox values ('"
                                         + ID + @"','"
                                         + escapeSql(fromNumber11) + @"','"
                                         + escapeSql(serialNumerMadeBy) + @"','"
                                         + escapeSql(toTime) + @"','"
                                         + escapeSql(msg) + @"',0,'"
                                         + escapeSql(msgID) + @"',"
                                         + senderType + @")";
                        // The insert relies on sys_SmsReceiveBox column order: id, sender, owner,
                        // time, text, read flag 0, message id, senderType.
                        session.execute(insertSql);

                        // Counts are kept as text, e.g. "2" is parsed, incremented and stored back
                        // as "3".
                        int index = getEmployeeIndexByID(serialNumerMadeBy, employeeAllSms);
                        if (index != -1)
                        {
                            string temp = employeeAllSms[index][1];
                            int tempValue = int.Parse(temp) + 1;
                            temp = tempValue.ToString();
                            employeeAllSms[index][1] = temp;
                        }
                    }
                    catch (Exception errorException)
                    {
                        this.log.Warn(errorException.Message);
                    }
                }

            }
            catch (Exception errorException)
            {
                this.log.Warn(errorException.Message);
            }
            finally
            {
                // Closes the session whether or not saving failed.
                session.close();
            }
        }

        /// <summary>
        /// Linear search for the pair whose first entry equals id by string value; returns its
        /// index, or -1 when absent.
        /// </summary>
        private int getEmployeeIndexByID(string id, string[][] allEmployee)
        {
            for (int i = 0; i < allEmployee.Length; i++)
            {
                string[] temp = allEmployee[i];
                if (temp[0] == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Keeps the messages whose serial number starts with the two-character block configured
        /// for DsName. For example, block "03" keeps serial "03005" and drops "04001".
        /// </summary>
        private IList getNewSmsByDsName(string DsName, XmlNodeList xmlNodeList, IList allNewSms)
        {
            IList newSmsList = new ArrayList();

            //根据数据源名称取得该数据库的序列号块
            string nowDBSMSBlockStr = string.Empty;
            foreach (XmlNode node in xmlNodeList)
            {
                string dsName = node.Attributes["dsname"].Value;
                if (dsName == DsName)
                {
                    // The block is the text of the matching node's first child. When no node
                    // matches, it stays empty, no two-character prefix can equal it, and the
                    // result is an empty list.
                    nowDBSMSBlockStr = node.FirstChild.InnerText;
                    break;
                }
            }

            if (nowDBSMSBlockStr.Trim().Length > 2) return null;

            foreach (IList newSms in allNewSms)
            {
                string serialNumer = newSms[0].ToString();
                // Serial numbers shorter than two characters never match.
                if (serialNumer.Length >= 2 && serialNumer.Substring(0, 2) == nowDBSMSBlockStr)
                {
                    newSmsList.Add(newSms);
                }
            }
            return newSmsList;
        }

        /// <summary>
        /// Tries a login with explicit settings and returns the gateway's raw Login result. The
        /// client is logged out even when a call throws.
        /// </summary>
        public int loginSms(string curSmsUserName, string curSmsPassword,int companyID, string gatewayUrl,int isUseAgent, string agentServer, int nAgentPort, string agentUser, string agentPWD)
        {
            SMS sms = new UFmobileClientLib.SMSClass();
            try
            {
                sms.SetGatewayUrl(gatewayUrl);
                if (isUseAgent == 1)
                {
                    sms.SetAgentParam(isUseAgent, agentServer, nAgentPort, agentUser, agentPWD);
                }

                int iret = sms.Login(curSmsUserName, curSmsPassword, companyID);
                string strErr = "";
                sms.GetLastError(ref strErr);

                return iret;
            }
            finally
            {
                sms.Logout();
            }
        }

        /// <summary>
        /// Sends every content in smsContentList to every recipient group in AllwillSendMobileList,
        /// then records the send. Returns the number of sends reported by the gateway, or 0 without
        /// a session, -1 for missing settings, the login result minus one on login failure, -5 when
        /// the balance is too low, and -10 on any exception.
        /// </summary>
        public int sendNewSms(IList AllwillSendMobileList, IList smsContentList, IList newSmsInfo2Save, string curDsName, string curUserID)
        {
            int successedCount = 0;

            SMS sms = new UFmobileClientLib.SMSClass();
            try
            {
                //取得注册短信猫账号需要的信息
                string curSmsUserName = "admin";

                // Same parameter set and index mapping as autoReceiveNewSms; isnull turns null
                // values into empty text so the length checks below apply.
                string sql = "select isnull(paraValue,'')  from CRM_ParameterConfig where paracode in ('CRM040','CRM041','CRM042','CRM044','CRM047','CRM043','CRM046','CRM045') order by paracode";
                DBSession session = DBSessionFactory.getDBSession(curDsName);
                if (session == null) return 0;

                IList temp = session.find(sql);
                session.close();

                IList smsPWDList = (IList)temp[1];
                string curSmsPassword = smsPWDList[0].ToString();

                IList smsRegIDList = (IList)temp[0];
                string smsRegID = smsRegIDList[0].ToString();
                if (smsRegID == null || smsRegID.Length == 0 || smsRegID.Equals("22B7715AC000"))
                {
                    smsRegID = string.Empty;
                }
                else
                {
                    smsRegID = EncryptUtils.DecodeBase64(smsRegID);
                }

                IList gatewayUrlList = (IList)temp[3];
                string gatewayUrl = gatewayUrlList[0].ToString();

                IList isUseAgentList = (IList)temp[2];
                int isUseAgent = 0;
                if (isUseAgentList[0].ToString().Equals("proxy"))
                {
                    isUseAgent = 1;
                }

                IList agentServerList = (IList)temp[4];
                string agentServer = agentServerList[0].ToString();

                IList nAgentPortList = (IList)temp[5];
                string agentPort = nAgentPortList[0].ToString();

                IList agentUserList = (IList)temp[6];
                string agentUser = agentUserList[0].ToString();

                IList agentPWDList = (IList)temp[7];
                string agentPWD = agentPWDList[0].ToString();
                if (agentPWD == null || agentPWD.Length == 0 || agentPWD.Equals("22B7715AC000"))
                {
                    agentPWD = string.Empty;
                }
                else
                {
                    agentPWD = EncryptUtils.DecodeBase64(agentPWD);
                }

                if (curSmsPassword.Length == 0 || gatewayUrl.Length == 0)
                {
                    return -1;
                }
                if (isUseAgent == 1)
                {
                    if (agentServer.Length == 0 || agentPort.Length == 0)
                    {
                        return -1;
                    }
                }

                sms.SetGatewayUrl(gatewayUrl);

                if (isUseAgent == 1)
                {
                    int nAgentPort = int.Parse(agentPort);
                    sms.SetAgentParam(isUseAgent, agentServer, nAgentPort, agentUser, agentPWD);
                }

                // An empty or non-numeric registration id throws here, and the outer catch returns
                // -10.
                int i_comppanyID = int.Parse(smsRegID);
                try
                {
                    int iret = sms.Login(curSmsUserName, curSmsPassword, i_comppanyID);
                    if (iret < 0)
                    {
                        // Shifts login errors down by one, e.g. -1 becomes -2, keeping them apart
                        // from the -1 for missing settings.
                        return iret - 1;
                    }

                    float fbalance = 0;

                    sms.GetSmsBalance(ref fbalance);

                    // Counts recipients across groups, splitting each on commas and ignoring empty
                    // entries: groups "a,b," and "c," give 3. With a balance of 2 the method
                    // returns -5, while a negative balance skips the check.
                    int totalCount = 0;
                    char[] splitChar = { ',' };
                    foreach (string mobiles in AllwillSendMobileList)
                    {
                        totalCount = totalCount + mobiles.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
                    }
                    if (fbalance < totalCount && fbalance >= 0)
                    {
                        return -5;
                    }
                }
                finally
                {
                    // This first login only checks credentials and balance; each recipient group
                    // below logs in again.
                    sms.Logout();
                }

                //计算序列号
                string serialNumber = this.getCurUserSerialNumber(curUserID, curDsName);

                //发送短信并保存到数据库中
                string sendMsgID = string.Empty;
                // Becomes true when any single send reports more than zero. It decides the sent
                // flag of the saved row.
                bool issucess = false;
                // Each group gets its own login and logout. An exception in one group is
                // swallowed, and the next group is still tried.
                foreach (string willSendMobiles in AllwillSendMobileList)
                {
                    try
                    {
                        sms.Login(curSmsUserName, curSmsPassword, i_comppanyID);
                        foreach (string sendContent in smsContentList)
                        {
                            // Drops the last character of each group string before sending, e.g.
                            // "a,b," is sent as "a,b".
                            string willSendMobile = willSendMobiles.Substring(0, willSendMobiles.Length - 1);
                            sendMsgID = "";
                            // Every send carries the serial number from getCurUserSerialNumber,
                            // the same value saveNewSms uses to find a received message's owner.
                            // sendMsgID is overwritten by each call, so the saved row keeps the id
                            // of the last send.
                            int ret = sms.SendSms(willSendMobile, sendContent, serialNumber, "", ref sendMsgID);
                            if (ret > 0)
                            {
                                issucess = true;
                                successedCount = successedCount + ret;
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        sms.Logout();
                    }
                }
                // All contents are joined without a separator into one stored text.
                string smsContents = string.Empty;
                foreach (string smsContent in smsContentList)
                {
                    smsContents = smsContents + smsContent;
                }

                // The list holds only newSmsInfo2Save[0], so the loop body runs once. When
                // newSmsInfo2Save has two entries, the second becomes employeeID and the first
                // item of the first entry becomes toCustomerID. Otherwise the first entry becomes
                // employeeID and toCustomerID stays empty.
                IList smsCustomerList = new ArrayList();
                smsCustomerList.Add(newSmsInfo2Save[0]);
                string employeeID = string.Empty;
                for (int i = 0; i < smsCustomerList.Count; i++)
                {
                    if (i == 0)
                    {
                        if (newSmsInfo2Save.Count == 2)
                        {
                            employeeID = newSmsInfo2Save[1].ToString();
                        }
                        else
                        {
                            employeeID = newSmsInfo2Save[0].ToString();
                        }
                    }

                    string toCustomerID = "";
                    if (newSmsInfo2Save.Count == 2)
                    {
                        toCustomerID = ((IList)smsCustomerList[i])[0].ToString();
                    }
                    string sendMsgContentID = TGuid.NewGuid();
                    string sendTime = System.DateTime.Now.ToString();
                    int issend = 1;
                    if (!issucess)
                    {
                        issend = 0;
                    }
                    #region 保存当前发送消息
                    // Each insert goes through createBySql and commits on its own, so the send-box
                    // row and the statistics row are not in one transaction. issend is 1 when any
                    // send succeeded.
                    string saveSql = "insert into Sys_SmsSendBox values('" + sendMsgContentID + "','" + escapeSql(toCustomerID) + "','"
                        + escapeSql(employeeID) + "','" + escapeSql(curUserID) + "','" + escapeSql(smsContents) + "','"
                        + escapeSql(sendTime) + "'," + issend + ",'','" + escapeSql(sendMsgID) + "')";
                    this.createBySql(saveSql);
                    #endregion
                    #region 个人消息发送统计
                    // Records successedCount for curUserID under the same send time as the
                    // send-box row.
                    saveSql = " insert into Sys_SmsEmployeeSendDetail (employeeid,senddate,sendcount) values ('" + escapeSql(curUserID) + "','" + escapeSql(sendTime) + "'," + successedCount.ToString() + ")";
                    this.createBySql(saveSql);
                    #endregion
                }

                return successedCount;
            }
            catch
            {
                return -10;
            }
            finally
            {
                sms.Logout();
            }

        }

        /// <summary>
        /// Returns the user's serial number, creating and storing the next free one when the user
        /// has none. With no row for the user and a largest serial of "03007", it parses 3007, adds
        /// 1 and pads to "03008". With no serials at all, it uses the data source's two-character
        /// block plus "001", e.g. "03001", or "00001" when the block is not two characters. Any
        /// exception gives an empty string.
        /// </summary>
        private string getCurUserSerialNumber(string curUserID, string curDsName)
        {
            try
            {
                string serialNumber = string.Empty;

                //获取该用户的短信序列号
                string sql = "if exists (select smsSerialNumber from Sys_SmsSerialNumber_Employee where idEmployee='" + escapeSql(curUserID) + "') select isnull(smsSerialNumber,''),'1' as flag from Sys_SmsSerialNumber_Employee where idEmployee='" + escapeSql(curUserID) + "' else select max(smsSerialNumber),'2' as flag from Sys_SmsSerialNumber_Employee";
                IList curUserSerialNumber = this.getSmsBySql(sql);
                IList curUserSerialNumberInfo = (IList)curUserSerialNumber[0];
                // Flag 1 means the user already owns a serial; flag 2 means the row holds the
                // table-wide maximum instead.
                string flag = curUserSerialNumberInfo[1].ToString();

                if (flag.Equals("1"))
                {
                    serialNumber = curUserSerialNumberInfo[0].ToString();
                }
                else
                {
                    // Convert.ToString yields an empty string for a null or DBNull maximum, which
                    // marks a table with no serials.
                    string dbMaxSerialNumber = Convert.ToString(curUserSerialNumberInfo[0]);
                    if (dbMaxSerialNumber.Trim().Length == 0)
                    {
                        string curDsSerialBlock = this.getCurDsID(curDsName);
                        if (curDsSerialBlock.Length == 2)
                        {
                            serialNumber = curDsSerialBlock + "001";
                        }
                        else
                        {
                            serialNumber = "00001";
                            //正常不会有该情况
                        }
                    }
                    else
                    {
                        serialNumber = (long.Parse(dbMaxSerialNumber) + 1).ToString();//最大值+1
                        // Padding keeps at least five digits, so leading zeros from the block
                        // survive the numeric increment.
                        if (serialNumber.Length < 5) serialNumber = serialNumber.PadLeft(5, '0');
                    }

                    //将序列号分配给当前用户使用
                    string insertSql = "insert into Sys_SmsSerialNumber_Employee values('" + escapeSql(curUserID) + "','" + escapeSql(serialNumber) + "')";
                    // Storing the assignment sends later calls for this user down the flag 1 path.
                    this.createBySql(insertSql);
                }

                // Falls back to "00000" when the stored serial is empty.
                if (serialNumber.Length == 0) serialNumber = "00000";

                return serialNumber;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads SMSConfig.xml as GB2312 text and joins its lines without line breaks before
        /// parsing. Returns the trimmed first-child text of the db node whose dsname equals
        /// curDsName, or an empty string when none does.
        /// </summary>
        private string getCurDsID(string curDsName)
        {
            string path = Constants.getAbsolutePath("/config/SMSConfig.xml");
            XmlDocument xmlDoc = new XmlDocument();
            // Same external-resource setting as in receiveNewSms.
            xmlDoc.XmlResolver = null;

            StringBuilder xmlsb = new StringBuilder("");
            string xmlstr;
            using (StreamReader sr = new StreamReader(path, Encoding.GetEncoding("GB2312")))
            {
                while ((xmlstr = sr.ReadLine()) != null)
                {
                    xmlsb.Append(xmlstr);
                }

            };
            xmlDoc.LoadXml(xmlsb.ToString());

            XmlElement root = xmlDoc.DocumentElement;
            XmlNodeList xmlNodeList = root.GetElementsByTagName("db");

            foreach (XmlNode node in xmlNodeList)
            {
                string dsName = node.Attributes["dsname"].Value;
                if (dsName == curDsName)
                {
                    XmlNode id = node.FirstChild;
                    return id.InnerText.Trim();
                }
            }
            return string.Empty;

        }

    }

}
