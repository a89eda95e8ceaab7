/*
 * Loads reminder-enabled CRM activities from every configured database and turns each into a
 * RemindTask placed on one shared Scheduler. run cancels and forgets the tasks of the previous
 * pass, then scheduingTasks reads, per database, the customer and contact lists of each activity,
 * then the activities themselves. It computes a reminder time for each activity with
 * TimeStringConvert and registers the task. The tasks table, keyed by activity id, is the shared
 * state through which reScheduleTask and cancelTask reach tasks loaded by the last run. A fired
 * RemindTask broadcasts the activity and its name to each participating employee.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Ufida.T.EAP.DataStruct;
using Ufida.T.EAP.ValueObject;
using Ufida.T.EAP.Scheduling;
using System.Xml.Serialization;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.CRM.ValueObject.Common;
using Ufida.T.EAP.Interface;



namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 提醒调度服务
    /// </summary>
    [Serializable]
    public class RemindSchedulingService : SchedulingUnit
    {
        private ILog log = LogManager.GetLogger("提醒调度服务");
        
        /// <summary>
        /// Every task, whether loaded by run or by reScheduleTask, goes into this one scheduler
        /// instance.
        /// </summary>
        private Scheduler scheduler = new Scheduler();
        /// <summary>
        /// Maps activity id to its RemindTask from the latest run, so that later calls can cancel
        /// or reload a task by id.
        /// </summary>
        private Hashtable tasks = new Hashtable();

        /// <summary>
        /// 调度服务执行方法
        /// </summary>
        public override void run()
        {
            // Cancelling before clearing stops reminders from the previous pass from firing
            // alongside the new ones that scheduingTasks is about to load.
            foreach (RemindTask task in tasks.Values)
            {
                task.Cancel();
            }
            tasks.Clear();
            //初始化任务
            scheduingTasks();
        }


        /// <summary>
        /// 调度提醒任务过程
        /// </summary>
        private void scheduingTasks()
        {
			try{
            // Iterating a snapshot keeps the loop from failing if DBInfos changes meanwhile,
            // because enumerating a Hashtable that is modified throws.
            Hashtable dbinfos = (Hashtable)DBConnectionFactory.DBInfos.Clone();
            foreach (string pname in dbinfos.Keys)
            {
                // This call sits outside the inner try, so if it throws, the outer catch ends the
                // whole pass and the remaining databases are not scheduled.
                DBSession session = DBSessionFactory.getDBSession(pname);
                try
                {
                    session.beginTransaction();
                    Hashtable CustomerHashtable = new Hashtable();
                    Hashtable CustomerContactManHashtable = new Hashtable();
                    string Activityid = string.Empty;
                    string today = System.DateTime.Now.ToString("yyyy-MM-dd");
                    // Picks activities that are not marked 'Y', have reminders on, and start today
                    // or later. Because the date is compared from midnight, activities that
                    // started earlier today still qualify.
                    string strWhere = "(status<>'Y' or status is null) and IsRemind=1 and convert(datetime ,startDate)>=convert(datetime ,'" + today + "')";
                    // The left join keeps every child activity even when it has no customer; such
                    // rows carry a null customer id and are skipped below.
                    string strSql = " select CRM_Activity.id,ac.idcustomer,c.name   from CRM_Activity  left join (CRM_ActivityCustomer ac inner join CRM_Customer c on ac.idcustomer=c.id)  on CRM_Activity.ID = ac.idactivity  where CRM_Activity.ParentID is not null ";
                    strSql = strSql + " and " + strWhere + " order by CRM_Activity.ID";


                    IList ilist = session.find(strSql);
                    for (int i = 0; i < ilist.Count; i++)
                    {
                        IList ii = (IList)ilist[i];
                        Activityid = ii[0].ToString();
                        // The row of an activity without a customer adds none.
                        if (ii[1] == null)
                            continue;
                        // The first row of an activity creates its customer list and later rows
                        // append to it. The hash groups the rows, so grouping does not depend on
                        // the id ordering.
                        if (!CustomerHashtable.ContainsKey(Activityid))
                        {
                            CustomerVO customervo = new CustomerVO();
                            customervo.ID = ii[1].ToString();
                            customervo.Name = ii[2].ToString();
                            ArrayList arrayVO1 = new ArrayList();
                            arrayVO1.Add(customervo);
                            CustomerHashtable.Add(Activityid, arrayVO1);
                        }
                        else
                        {
                            CustomerVO customervo = new CustomerVO();
                            customervo.ID = ii[1].ToString();
                            customervo.Name = ii[2].ToString();
                            ArrayList arrayVO1 = (ArrayList)CustomerHashtable[Activityid];
                            arrayVO1.Add(customervo);
                        }

                    
                    }

                    // Same grouping as above for contact persons, using the same filter so both
                    // tables cover the same activities.
                    string strSql2 = " select CRM_Activity.id , ac1.idCustomerContactMan,c1.name  from CRM_Activity  left join (CRM_ActivityContact ac1 inner join CRM_CustomerContactMan c1  on ac1.idCustomerContactMan = c1.id)   on CRM_Activity.ID = ac1.idactivity   where CRM_Activity.ParentID is not null ";
                    strSql2 = strSql2 + " and " + strWhere + " order by CRM_Activity.ID";
                    IList ilist2 = session.find(strSql2);
                    for (int i = 0; i < ilist2.Count; i++)
                    {
                        IList ii = (IList)ilist2[i];
                        Activityid = ii[0].ToString();
                        if (ii[1] == null)
                            continue;
                        if (!CustomerContactManHashtable.ContainsKey(Activityid))
                        {
                            CustomerContactManVO customercontactmanvo = new CustomerContactManVO();
                            customercontactmanvo.ID = ii[1].ToString();
                            customercontactmanvo.Name = ii[2].ToString();
                            ArrayList arrayVO1 = new ArrayList();
                            arrayVO1.Add(customercontactmanvo);
                            CustomerContactManHashtable.Add(Activityid, arrayVO1);
                        }
                        else
                        {
                            CustomerContactManVO customercontactmanvo = new CustomerContactManVO();
                            customercontactmanvo.ID = ii[1].ToString();
                            customercontactmanvo.Name = ii[2].ToString();
                            ArrayList arrayVO1 = (ArrayList)CustomerContactManHashtable[Activityid];
                            arrayVO1.Add(customercontactmanvo);
                        }
                    }

                    // Besides the activity columns, two employee names are appended. The indexes
                    // below assume CRM_Activity.* fills positions 0–25, so the creator's name is
                    // at 26 and the updater's name at 27.
                    string selectStr = "select CRM_Activity.*,e1.name,e2.name from CRM_Activity  left join CRM_Employee E1 on(CRM_Activity.createdby=e1.id)  left join CRM_Employee E2 on(CRM_Activity.updatedby=e2.id)  where " + strWhere + " and ParentID is not null ";

                    selectStr += " order by convert(datetime ,endDate+ ' ' +endtime) ";

                    IList selectILst = session.find(selectStr);
                    // Both branches clear the lookups. They are local and rebuilt for each
                    // database anyway.
                    if (selectILst.Count > 0)
                    {
                        for (int i = 0; i < selectILst.Count; i++)
                        {
                            IList iList = (IList)selectILst[i];
                            ActivityVO vo = new ActivityVO();
                            vo.ID = iList[0].ToString();
                            vo.Name = iList[1].ToString();

                            // EnumInvert only wraps the raw column text; no enum lookup takes
                            // place.
                            vo.Type = this.EnumInvert((iList)[3].ToString());

                            vo.StartDate = iList[4].ToString();
                            vo.StartTime = iList[5].ToString();
                            vo.Duration = iList[6].ToString();
                            vo.EndDate = iList[7].ToString();
                            vo.EndTime = iList[8].ToString();
                            vo.Adress = iList[9].ToString();

                            vo.PRI = this.EnumInvert((iList)[10].ToString());

                            // Any value other than "0" counts as true. A null column would throw
                            // on ToString, which aborts this database's remaining activities.
                            vo.IsRemind = (iList[11].ToString() == "0" ? false : true);

                            vo.RemindTime = this.EnumInvert((iList)[12].ToString());
             

                            vo.IsFullDay = (iList[13].ToString() == "0" ? false : true);
                            vo.Description = iList[14].ToString();

                            // An open activity may have no status: CurValue stays null.
                            vo.Status = this.EnumInvert((string)iList[15]);

                            // Stored codes Once/Day/Week/Month/Year map to their matching labels.
                            // Null or any other value falls back to the "单次" label, the same as
                            // Once.
                            if (iList[16] == null)
                                vo.FixedMode = this.EnumInvert("单次");
                            else if (iList[16].ToString() == "Once")
                                vo.FixedMode = this.EnumInvert("单次");
                            else if (iList[16].ToString() == "Day")
                                vo.FixedMode = this.EnumInvert("日");
                            else if (iList[16].ToString() == "Week")
                                vo.FixedMode = this.EnumInvert("周");
                            else if (iList[16].ToString() == "Month")
                                vo.FixedMode = this.EnumInvert("月");
                            else if (iList[16].ToString() == "Year")
                                vo.FixedMode = this.EnumInvert("年");
                            else
                                vo.FixedMode = this.EnumInvert("单次");

                            vo.IsEmail = (iList[18].ToString() == "0" ? false : true);
                            vo.IsHistory = (iList[19].ToString() == "0" ? false : true);
                            vo.ParentID = iList[20].ToString();

                            // Convert.ToString turns a null column into "", so a missing creation
                            // date leaves Created unset. Otherwise only the date part is kept.
                            if (System.Convert.ToString(iList[21]) != "")
                            {
                                vo.Created = System.DateTime.Parse(iList[21].ToString()).ToString("yyyy-MM-dd");
                            }
                            vo.CreatedBy = System.Convert.ToString(iList[26]);
                            if (System.Convert.ToString(iList[23]) != "")
                            {
                                vo.Updated = System.DateTime.Parse(iList[23].ToString()).ToString("yyyy-MM-dd");
                            }
                            vo.UpdatedBy = System.Convert.ToString(iList[27]);


                            // The Hashtable indexer yields null for an activity without customers,
                            // so Customer and CustomerContactMan may be null.
                            vo.Customer = (ArrayList)CustomerHashtable[vo.ID.ToString()];

                            vo.CustomerContactMan = (ArrayList)CustomerContactManHashtable[vo.ID.ToString()];
                            bool flag = true;

                            //参与人

                            string taskid = vo.ID;
                            string name = vo.Name;
                            // This is the raw column 12 text, such as "01-15", which
                            // TimeStringConvert splits into a unit code and an amount.
                            string remindTime = vo.RemindTime.CurValue;

                            string dateString = vo.StartDate + " " + vo.StartTime;
                            string timestr = TimeStringConvert(dateString, remindTime, ref flag);
                            RemindTask task = new RemindTask();
                            task.VO = vo;
                            task.Id = taskid;
                            task.Message = name;


                            // Single quotes in the id are doubled before it is placed inside the
                            // SQL literal.
                            selectStr = "select idEmployee from CRM_ActivityEmployee where idActivity = '" + taskid.Replace("'", "''") + "'";
                            IList selectEmployeeILst = session.find(selectStr);

                            // With no participants, Userids stays null and RemindTask.run returns
                            // without broadcasting.
                            if (selectEmployeeILst.Count > 0)
                            {
                                string[] strEmployeeIdArray = new string[selectEmployeeILst.Count];
                                for (int x = 0; x < selectEmployeeILst.Count; x++)
                                {
                                    IList selectEmp = (IList)selectEmployeeILst[x];
                                    strEmployeeIdArray[x] = selectEmp[0].ToString();
                                }
                                task.Userids = strEmployeeIdArray;
                            }






                            log.Info("scheduling task " + name + "  time:" + timestr);
                            // The task is loaded even when timestr is "", which TimeStringConvert
                            // returns on bad input.
                            SchedulingLoadWorker.loadTaskToScheduingPool(scheduler, task, timestr);
                            // If the same activity id turns up again, for example in another
                            // database, the table keeps the first task, while the later task is
                            // still loaded into the scheduler.
                            if (!tasks.Contains(task.Id))
                                tasks.Add(task.Id, task);
                        }
                        CustomerHashtable.Clear();
                        CustomerContactManHashtable.Clear();
                    }
                    else
                    {
                        CustomerHashtable.Clear();
                        CustomerContactManHashtable.Clear();
                    }

                    // The transaction only wraps reads; commit releases it once all activities of
                    // this database are loaded.
                    session.commit();
                }
                catch (Exception ex)
                {
                    // Tasks loaded before the failure stay in the scheduler and the table, because
                    // the rollback does not undo them.
                    log.Warn(ex.Message);
                    session.rollback();
                }
                finally
                {
                    // Runs after commit or rollback, so each database's session is closed before
                    // the next one is opened.
                    session.close();
                }
            }
			 }
            catch (Exception e)
            {
                // Catches failures outside the per-database block, such as cloning DBInfos or
                // opening a session, and ends the pass.
                log.Warn(e.Message);
            }
            finally
            {}
        }

        public void scheduleTask(string taskid, string timeString)
        {
        }
        /// <summary>
        /// 重新安排任务调度
        /// </summary>
        /// <param name="taskid"></param>
        /// <param name="timeString"></param>
        public void reScheduleTask(string taskid, string timeString)
        {
            // The Hashtable indexer returns null for an unknown id, which sends the call to the
            // else branch.
            RemindTask task = (RemindTask)tasks[taskid];

            if (task != null)
            {
                // The old timing is cancelled before the same task object is loaded again with the
                // new time string.
                task.Cancel();
                SchedulingLoadWorker.loadTaskToScheduingPool(scheduler, task, timeString);
            }
            else
            {
                reSetRemind(taskid, timeString);
            }
        }

        public void cancelTask(string taskid)
        {
            // The task stays in the table after cancelling, so reScheduleTask can later reload it.
            RemindTask task = (RemindTask)tasks[taskid];
            if (task != null)
                task.Cancel();
        }

        /// <summary>
        /// 根据当前时间，计算调度时间
        /// </summary>
        /// <param name="strDateTime">日程开始时间</param>
        /// <param name="strRemindTime">提前时间</param>
        /// <param name="flag">日程时间是否超过当前时间true表示没有超过false表示超过</param>
        /// <returns></returns>
        private string TimeStringConvert(string strDateTime, string strRemindTime, ref bool flag)
        {
            try
            {
                // DateTime.Parse uses the current culture. A parse failure, or a remind string
                // without '-', lands in the catch and yields "".
                DateTime dtActivity = DateTime.Parse(strDateTime); //获取日程的时间



                string[] aryDate = strRemindTime.Split('-');


                DateTime dtNow = System.DateTime.Now;              //当前时间

                TimeSpan ts1 = dtNow - dtActivity;                 //时间差

                DateTime sRet;
                int i = 1;
                double num = 0;
                // A positive span means the start time has already passed. Reminders then repeat
                // every amount units after the start, and the next step past now is chosen.
                if (ts1.Ticks > 0)  //说明日程时间超过当前时间
                {
                    double d = 0;
                    flag = false;                                  //日程时间超过当前时间false
                    // Per the branch comments, unit code "01" is minutes, "02" hours and "03"
                    // days. Any other code leaves d at 0 and ends in the empty return below.
                    int amount = System.Convert.ToInt32(aryDate[1]);
                    if (aryDate[0].Equals("01"))   //分
                    {

                        d = ts1.TotalMinutes / amount;

                    }
                    else if (aryDate[0].Equals("02"))   //小时
                    {

                        d = ts1.TotalHours / amount;
                    }

                    else if (aryDate[0].Equals("03"))   //天
                    {


                        d = ts1.TotalDays / amount;
                    }

                    // Example: start 10:00, now 10:37, remind "01-15". d = 37/15 ≈ 2.47, so i = 3,
                    // num = 45 and the reminder is 10:45. A d of almost zero gives i = 2, two
                    // steps after the start.
                    if (d > -0.00001 && d < 0.00001)
                        i = 2;
                    else
                        i = (int)d + 1;

                    num = i * double.Parse(aryDate[1]);

                }
                else                //日程时间没有超过当前时间
                {
                    // For an activity still ahead, the reminder falls amount units before the
                    // start. Example: start 14:00 with "02-1" gives 13:00. This time can already
                    // lie in the past.
                    num = -double.Parse(aryDate[1]);
                    flag = true;                                   //日程时间没有超过当前时间true
                }


                if (aryDate[0].Equals("01"))   //分
                {
                    sRet = dtActivity.AddMinutes(num);   
                    // The result has the form "0|<date> <long time>||". The time part follows the
                    // current culture's long time pattern.
                    return "0|" + sRet.ToString("yyyy-MM-dd") + " " + sRet.ToLongTimeString() + "||";


                }
                else if (aryDate[0].Equals("02"))   //小时
                {
                    sRet = dtActivity.AddHours(num);
                    return "0|" + sRet.ToString("yyyy-MM-dd") + " " + sRet.ToLongTimeString() + "||";
                }

                else if (aryDate[0].Equals("03"))   //天
                {
                    sRet = dtActivity.AddDays(num);
                    return "0|" + sRet.ToString("yyyy-MM-dd") + " " + sRet.ToLongTimeString() + "||";
                }

                // Reached only for an unknown unit code.
                return "";




            }
            catch (Exception e)
            {
                log.Warn(e.Message + " 时间转换错误！");
                return "";
            }
        }


        private void reSetRemind(string taskid, string timeString)
        {
        }


        /// <summary>
        /// Looks up the enum item whose key is keyValue under the enum whose object is objectName,
        /// doubling quotes in both. It returns null for null or empty input, when no row matches,
        /// or when the query throws. Only the first matching row is used.
        /// </summary>
        public EnumItem getEnumItem(string objectName, string keyValue, DBSession session)
        {
            if (objectName == null || objectName == "")
                return null;
            if (keyValue == null || keyValue == "")
                return null;
            string strSQl = "select sys_enumitem.id,sys_enumitem.keyvalue,sys_enumitem.gettitle,sys_enumitem.idEnum,sys_enumitem.tip,sys_enumitem.lDefault,sys_enumitem.parentid " +
                " from Sys_EnumItem,Sys_Enum where Sys_EnumItem.keyvalue = '" + keyValue.Replace("'", "''") + "'" +
                " and Sys_Enum.object = '" + objectName.Replace("'", "''") + "'" +
                "and Sys_EnumItem.idEnum = Sys_Enum.id";
            try
            {
                IList ds = session.find(strSQl);
                if (ds.Count > 0)
                {
                    EnumItem enumItem = new EnumItem();
                    IList row = (IList)ds[0];
                    enumItem.ID = row[0].ToString();
                    // Column 2 (gettitle) becomes the display name and column 1 (keyvalue) the
                    // key.
                    enumItem.Name = row[2].ToString();
                    enumItem.Key = row[1].ToString();
                    enumItem.IdEnum = row[3] == null ? "" : row[3].ToString();
                    enumItem.Tip = row[4] == null ? "" : row[4].ToString();
                    // Only a stored "1" yields true; null or any other value gives false.
                    enumItem.isDefault = (row[5] == null ? 0 : (row[5].ToString() == "1" ? 1 : 0)) == 1 ? true : false;
                    enumItem.ParentID = row[6] == null ? "" : row[6].ToString();
                    return enumItem;
                }

                return null;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                return null;
            }

        }

        /// <summary>
        /// 将string转换枚举类型
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public VOEnum EnumInvert( string str)
        {
            // Wraps the string as CurValue without validating it, so null and unknown texts pass
            // through unchanged.
            VOEnum voEnum = new VOEnum();
            voEnum.CurValue = str;
            return voEnum;
        }





    }

    /// <summary>
    /// One reminder for one activity, built by scheduingTasks and run by the scheduler at its time
    /// string.
    /// </summary>
    [Serializable]
    public class RemindTask : SchedulingUnit
    {
        private ActivityVO vo;
        private string id;
        /// <summary>
        /// Employee ids of the activity's participants; null when the activity has none.
        /// </summary>
        private string[] userids;
        private string timeString;
        private string message;

        public ActivityVO VO
        {
            get { return vo; }
            set { vo = value; }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public string[] Userids
        {
            get { return userids; }
            set { userids = value; }
        }

        public string TimeString
        {
            get { return timeString; }
            set { timeString = value; }
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Sends one broadcast per participant, matched by the "userid" session condition. The
        /// ActivityVO goes as the payload with the activity name as the message.
        /// </summary>
        public override void run()
        {
            if (userids == null)
                return;
            foreach (string id in userids)
            {
                BroadCastWorker.broadcastWithSessionCondition(vo, message, "remindservice", BroadCastTarget.USER_BROADCAST, "userid", id);
            }

        }
    }


}
