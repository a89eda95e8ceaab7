using System;
using System.Data;

namespace Ufida.T.EAP.Interface
{
    /// <summary>
    /// Backup, restore and deletion of the configured databases, and the entries of the
    /// scheduled backups.
    /// </summary>
    public interface IDbManager
    {
        void DbBackup(string dbName, string fileName, bool isOverWrite);
        void DbRestore(string dbName, string fileAddr);
        String[][] DbRestoreFileList();
        void DbDelete(string dbName);
        DataTable GetDbBackupInfoList();
        DbRestoreRemind GetDbBackupInfoByID(string projectID);
        void UpdateDbBackupInfo(DbRestoreRemind vo);
        void DelDbBackupInfo(string projectID);
        void AddDbBackupInfo(DbRestoreRemind vo);
    }
}
