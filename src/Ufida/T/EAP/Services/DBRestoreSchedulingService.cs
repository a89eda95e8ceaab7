using System;
using System.IO;
using System.Text;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Scheduling;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.ErrorInfo;
using System.Xml;
using System.Collections;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 数据库恢复调度服务
    /// </summary>
    [Serializable]
    public class DBRestoreSchedulingService : SchedulingUnit
    {
        /// <summary>
        /// 日志对象
        /// </summary>
        private ILog log = Ufida.T.EAP.Logging.LogManager.GetLogger("客户数据库备份调度服务");

        /// <summary>
        /// 任务调度器
        /// </summary>
        private Scheduler scheduler = new Scheduler();

        /// <summary>
        /// 存储任务
        /// </summary>
        private Hashtable tasks = new Hashtable();

        /// <summary>
        /// 构造任务
        /// </summary>
        public DBRestoreSchedulingService()
        {
        }

        /// <summary>
        /// 运行
        /// </summary>
        public override void run()
        {
            // Existing tasks are cancelled and forgotten first, so repeated runs do not leave
            // earlier schedules firing next to the reloaded ones.
            foreach (DBRemindTask task in tasks.Values)
            {
                task.Cancel();
            }
            tasks.Clear();

            scheduingTasks();
        }
        /// <summary>
        /// 调度任务
        /// </summary>
        private void scheduingTasks()
        {

            //调度数据库备份

            string backUpXmlPath = Constants.getAbsolutePath("/config/DataBaseBackupServices.xml");
            XmlDocument xmlDoc = new XmlDocument();
            StringBuilder sXml = new StringBuilder("");
            try
            {
                string line = null;
                // Lines are joined without separators, so line breaks inside text content are
                // lost. Attribute values on a single line are unaffected.
                using (StreamReader sr = new StreamReader(backUpXmlPath, Encoding.GetEncoding("GB2312")))
                {
                    while ((line = sr.ReadLine()) != null)
                        sXml.Append(line);
                }
                xmlDoc.LoadXml(sXml.ToString());
                XmlElement rootNode = xmlDoc.DocumentElement;

                XmlNodeList services = rootNode.GetElementsByTagName("service");//得到所有数据源
                //数据源
                for (int i = 0; i < services.Count; i++)
                {
                    // A missing attribute reads as empty text, so the remaining services are still
                    // scheduled; a service without a time loads nothing.
                    string dbName = ((XmlElement)(services[i])).GetAttribute("dbName");
                    string time = ((XmlElement)(services[i])).GetAttribute("time");
                    string projectID = ((XmlElement)(services[i])).GetAttribute("projectID");
                    try
                    {

                        DBRemindTask task = new DBRemindTask();
                        task.DbName = dbName;
                        task.Id = projectID;
                        log.Info("DBBackupSchedulingService Load DBName:" + dbName);
                        // If loading throws, the task is never added to tasks, so cancelTask
                        // cannot reach it.
                        // With a duplicate projectID, only the first task is scheduled and kept in
                        // the table, so a rerun cancels every task it loaded.
                        if (!tasks.Contains(task.Id))
                        {
                            Ufida.T.EAP.Scheduling.SchedulingLoadWorker.loadTaskToScheduingPool(scheduler, task, time);
                            tasks.Add(task.Id, task);
                        }

                    }
                    catch (Exception ex)
                    {
                        log.Warn("DBBackupSchedulingService Error : " + ex.Message + " DbName:" + dbName);
                    }
                }


            }
            catch (Exception ex)
            {
                log.Warn("GetDBBackupConfig Eror: " + ex.Message);
            }

        }

        /// <summary>
        /// 推迟提醒时间
        /// </summary>
        /// <param name="taskid">任务号</param>
        /// <param name="timeString">要推迟的时间</param>
        public void reScheduleTask(String taskid, String timeString)
        {

        }



        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="taskid">任务号</param>
        public void cancelTask(String taskid)
        {
            // An unknown id yields null and nothing happens. A cancelled task stays in the table
            // until the next run().
            DBRemindTask task = (DBRemindTask)tasks[taskid];
            if (task != null)
                task.Cancel();
        }


    }


}
