using System;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// A scheduled backup of config/DataBaseBackupServices.xml: the project, the data source
    /// (dsname) it backs up, and the scheduler's time string.
    /// </summary>
    [Serializable]
    public class DbRestoreRemind
    {
        private string projectID;
        private string projectName;
        private string timeStr;
        private string dbName;

        public string ProjectID { get { return projectID; } set { projectID = value; } }
        public string ProjectName { get { return projectName; } set { projectName = value; } }
        public string TimeStr { get { return timeStr; } set { timeStr = value; } }
        public string DbName { get { return dbName; } set { dbName = value; } }
    }
}
