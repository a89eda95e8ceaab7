/*
 * Backs up one database when the scheduler runs it. run builds a bracketed backup file name from
 * DbName, with spaces removed and the current date added, logs it, and passes both to
 * DbManagerService.DbBackup. Id, Message and DbName are plain settable properties that are filled
 * before the task is scheduled.
 */
using System;
using Ufida.T.EAP.Scheduling;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.ErrorInfo;

namespace Ufida.T.EAP.Services
{
    /// <summary>
    /// 数据业务层提醒任务
    /// </summary>
    [Serializable]
    public class DBRemindTask : SchedulingUnit
    {
        /// <summary>
        /// 日志对象
        /// </summary>
        private ILog log = Ufida.T.EAP.Logging.LogManager.GetLogger("客户数据库备份调度服务");

        /// <summary>
        /// 任务ID
        /// </summary>
        private String id;

        /// <summary>
        /// 消息
        /// </summary>
        private String message;

        private String dbName;

        public String Id
        {
            get { return id; }
            set { id = value; }
        }

        public String Message
        {
            get { return message; }
            set { message = value; }
        }

        public String DbName
        {
            get { return dbName; }
            set { dbName = value; }
        }

        /// <summary>
        /// IJob运行方法
        /// </summary>
        public override void run()
        {
            //数据库备份

            DbManagerService dms = new DbManagerService();
            // Only ServiceError is caught and logged. Any other exception leaves run, including
            // the NullReferenceException from Trim when DbName was never set.
            try
            {
                 //设置备份文件的格式
                string backUpFiles = "[" + dbName.Trim().Replace(" ", "") + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".bak]";
                // For DbName " Sales Db " the name becomes "[SalesDb yyyy-MM-dd.bak]" with today's
                // date, so two runs on the same day produce the same name.
                log.Warn("DBBackupSchedulingService Run():" + backUpFiles);
                dms.DbBackup(dbName, backUpFiles, true);
            }
            catch (ServiceError se)
            {
                log.Warn("DBBackupSchedulingService Run() Error, " + se.Message +" ,DB Name:"+dbName);
            }
        }

    }
}
