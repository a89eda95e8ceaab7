/*
 * Covers envelope templates: saving rows, copying a template file to a new ID, renaming and
 * deleting. It also checks per-user visibility next to system rows, and the copy path when no
 * source file exists. Rows are read back through getAllEnvelops as a UFDataTable and searched by
 * Title. IDs come from fresh GUIDs so tests do not collide on the shared tables.
 */
using System;
using System.IO;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Data;
using Ufida.T.EAP.ErrorInfo;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class EnvelopServiceTests
    {
        private readonly ServerFixture server;

        public EnvelopServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void EnvelopeAndItsTemplateAreSavedListedRenamedAndDeleted()
        {
            UserSession s = server.Login("admin");
            string e1 = Guid.NewGuid().ToString("N"), e2 = Guid.NewGuid().ToString("N");
            // The title contains a single quote, and the listing must return it unchanged.
            server.Call(s, "IEnvelopService.saveEnvelopTemplate", e1, "信封'1", e1 + ".grf");
            // The template file is written after its row, under envelopTemplates, so that the copy
            // below has a source file to duplicate.
            server.Call(s, "IRemoteFileSerivce.mkdir", "envelopTemplates");
            server.Call(s, "IRemoteFileSerivce.create", "envelopTemplates/" + e1 + ".grf", "模板");

            // Copying from e1 to e2 writes the e2 row and duplicates the file content, read back
            // here through getStr.
            server.Call(s, "IEnvelopService.saveEnvelopTemplateByTemplate", e1, e2, "信封2", e2 + ".grf");
            Assert.Equal("模板", server.Call(s, "IRemoteFileSerivce.getStr", "envelopTemplates/" + e2 + ".grf"));
            Assert.Equal("信封'1", Title(server.Call(s, "IEnvelopService.getAllEnvelops"), e1));

            server.Call(s, "IEnvelopService.updateEnvelopTitle", e2, "新名");
            server.Call(s, "IEnvelopService.deleteEnvelop", e1);
            UFDataTable all = (UFDataTable)server.Call(s, "IEnvelopService.getAllEnvelops");
            Assert.Null(Title(all, e1));
            Assert.Equal("新名", Title(all, e2));
        }

        [Fact]
        public void OthersSeeSystemEnvelopesButNotYourOwn()
        {
            UserSession a = server.Login("a");
            UserSession b = server.Login("b");
            string own = Guid.NewGuid().ToString("N"), sys = Guid.NewGuid().ToString("N");
            server.Call(a, "IEnvelopService.saveEnvelopTemplate", own, "私有", "x.grf");
            // The system row is inserted directly with sys = 1. User b sees it although b never
            // saved it, while a's own row stays hidden from b.
            server.Execute("insert into CRM_Envelop(id,title,sys) values ('" + sys + "', N'系统', 1)");

            object mine = server.Call(a, "IEnvelopService.getAllEnvelops");
            object theirs = server.Call(b, "IEnvelopService.getAllEnvelops");
            Assert.Equal("私有", Title(mine, own));
            Assert.Null(Title(theirs, own));
            Assert.Equal("系统", Title(theirs, sys));
        }

        [Fact]
        public void CopyWithoutASourceTemplateSavesTheRowAndASecondSaveOfAnIdFails()
        {
            UserSession s = server.Login("admin");
            string e = Guid.NewGuid().ToString("N");
            // 'none' names no saved template, yet the row is still written and no file appears
            // under files/envelopTemplates.
            server.Call(s, "IEnvelopService.saveEnvelopTemplateByTemplate", "none", e, "无模板", e + ".grf");
            Assert.Equal("无模板", Title(server.Call(s, "IEnvelopService.getAllEnvelops"), e));
            Assert.False(File.Exists(Path.Combine(server.Root, "files/envelopTemplates/" + e + ".grf")));

            // A second save with the same target ID raises DatabaseError and leaves the first
            // title in place.
            Assert.Throws<DatabaseError>(() => server.Call(s, "IEnvelopService.saveEnvelopTemplateByTemplate", "none", e, "again", "y.grf"));
            Assert.Equal("无模板", Title(server.Call(s, "IEnvelopService.getAllEnvelops"), e));
        }

        /// <summary>
        /// Returns the title of the row whose id equals the given ID, or null when no row matches.
        /// The match uses id.Equals on the cell, so a null cell never matches.
        /// </summary>
        private static object Title(object table, string id)
        {
            foreach (UFDataRow row in ((UFDataTable)table).getRowsArray())
                if (id.Equals(row["id"]))
                    return row["title"];
            return null;
        }
    }
}
