/*
 * Exercises the database-backup reminder service through the shared server fixture. One test walks
 * a single entry through add, duplicate add, list, update, read by ID and delete. The other checks
 * which files under the fixture root's Admin folder are reported as restore files. Entries are
 * built by Entry, which fills a DbRestoreRemind in the same field order that the list row's
 * ItemArray is compared against.
 */
using System.Data;
using System.IO;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs classes of the same collection one at a time, so these tests never run alongside
    /// others that use the same fixture.
    /// </summary>
    [Collection("server")]
    public class DbManagerServiceTests
    {
        private readonly ServerFixture server;

        public DbManagerServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void BackupEntriesAreAddedReadUpdatedAndDeleted()
        {
            UserSession s = server.Login("admin");
            server.Call(s, "IDbManager.AddDbBackupInfo", Entry("crud", "客户项目", "eap", "0|2030-01-01 2:00:00||"));
            // A second add with the same ID but different other fields must fail with
            // DuplicateError, so the ID alone is what collides.
            ServiceError duplicate = Assert.Throws<ServiceError>(() => server.Call(s, "IDbManager.AddDbBackupInfo", Entry("crud", "other", "eap", "")));
            Assert.Equal("DuplicateError", duplicate.Message);

            // The list comes back as a DataTable whose row holds ID, project name, database name
            // and time string in that order, as the ItemArray check shows.
            DataRow row = ((DataTable)server.Call(s, "IDbManager.GetDbBackupInfoList")).Select("ID = 'crud'")[0];
            Assert.Equal(new object[] { "crud", "客户项目", "eap", "0|2030-01-01 2:00:00||" }, row.ItemArray);

            server.Call(s, "IDbManager.UpdateDbBackupInfo", Entry("crud", "改名", "eap", "0|2031-01-01 3:00:00||"));
            DbRestoreRemind read = (DbRestoreRemind)server.Call(s, "IDbManager.GetDbBackupInfoByID", "crud");
            Assert.Equal("改名", read.ProjectName);
            Assert.Equal("eap", read.DbName);
            Assert.Equal("0|2031-01-01 3:00:00||", read.TimeStr);

            server.Call(s, "IDbManager.DelDbBackupInfo", "crud");
            // After the delete, a read by ID still returns an object, but its ProjectID is null
            // instead of the call returning null.
            Assert.Null(((DbRestoreRemind)server.Call(s, "IDbManager.GetDbBackupInfoByID", "crud")).ProjectID);
            Assert.Empty(((DataTable)server.Call(s, "IDbManager.GetDbBackupInfoList")).Select("ID = 'crud'"));
        }

        [Fact]
        public void BackupFilesAreTheBakFilesOfTheAdminFolder()
        {
            UserSession s = server.Login("admin");
            string admin = Path.Combine(server.Root, "Admin");
            // Before any file is written, the restore list is null rather than an empty array.
            Assert.Null(server.Call(s, "IDbManager.DbRestoreFileList"));

            Directory.CreateDirectory(Path.Combine(admin, "old"));
            File.WriteAllText(Path.Combine(admin, "eap.bak"), "");
            File.WriteAllText(Path.Combine(admin, "notes.txt"), "");
            File.WriteAllText(Path.Combine(admin, "old", "older.bak"), "");
            // Only eap.bak counts: notes.txt has another extension and older.bak lies in a
            // subfolder. Each entry is a pair whose two items are both the file name.
            Assert.Equal(new[] { new[] { "eap.bak", "eap.bak" } }, server.Call(s, "IDbManager.DbRestoreFileList"));
            // The folder is deleted so the null case at the start holds again on the next run.
            Directory.Delete(admin, true);
        }

        internal static DbRestoreRemind Entry(string projectID, string projectName, string dbName, string time)
        {
            DbRestoreRemind vo = new DbRestoreRemind();
            vo.ProjectID = projectID;
            vo.ProjectName = projectName;
            vo.DbName = dbName;
            vo.TimeStr = time;
            return vo;
        }
    }
}
