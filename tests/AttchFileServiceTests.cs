/*
 * Drives the attachment service end to end through the shared server fixture: one test adds two
 * files under different object ids, stores content for one, then checks listing, reading,
 * replacing content, updating the record and deleting it. NewFile builds the records sent. The
 * second file, under its own object id, shows that a listing and a delete stay within one object.
 */
using System;
using System.Text;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface.dict;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class AttchFileServiceTests
    {
        private readonly ServerFixture server;

        public AttchFileServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void FileIsAddedListedReadReplacedUpdatedAndDeleted()
        {
            UserSession s = server.Login("admin");
            // A fresh object id per run keeps getFiles from seeing attachments that earlier runs
            // left in the shared database.
            string obj = Guid.NewGuid().ToString("N");
            AttchFile f = NewFile(obj, "合同.txt");
            AttchFile other = NewFile(Guid.NewGuid().ToString("N"), "其他.txt");
            server.Call(s, "IAttchFileService.addFile", f);
            server.Call(s, "IAttchFileService.addFile", other);
            server.Call(s, "IAttchFileService.setFileContent", f.FileID, Encoding.UTF8.GetBytes("hello"));

            AttchFile listed = Assert.Single((AttchFile[])server.Call(s, "IAttchFileService.getFiles", obj));
            Assert.Equal(f.FileID, listed.FileID);
            Assert.Equal("合同.txt", listed.FileName);
            Assert.Equal("合同", listed.Title);
            Assert.Equal("admin", listed.Creater);
            Assert.Equal(f.CreateDate, listed.CreateDate);
            // 5 is the size NewFile set, which matches the five bytes of "hello".
            Assert.Equal(5, listed.FileSize);
            Assert.Equal("hello", Encoding.UTF8.GetString((byte[])server.Call(s, "IAttchFileService.getFileContent", f.FileID)));

            // Content is replaced before updateFile, and the read after the update still expects
            // "hi", so the record update leaves stored content as it was.
            server.Call(s, "IAttchFileService.setFileContent", f.FileID, Encoding.UTF8.GetBytes("hi"));
            f.FileName = "合同2.doc";
            f.FileType = "doc";
            f.FileSize = 2;
            server.Call(s, "IAttchFileService.updateFile", f);
            listed = Assert.Single((AttchFile[])server.Call(s, "IAttchFileService.getFiles", obj));
            Assert.Equal("合同2.doc", listed.FileName);
            Assert.Equal("doc", listed.FileType);
            Assert.Equal(2, listed.FileSize);
            Assert.Equal("hi", Encoding.UTF8.GetString((byte[])server.Call(s, "IAttchFileService.getFileContent", f.FileID)));

            server.Call(s, "IAttchFileService.delFile", f);
            Assert.Empty((AttchFile[])server.Call(s, "IAttchFileService.getFiles", obj));
            // After delFile, content for that id reads back as null rather than throwing.
            Assert.Null(server.Call(s, "IAttchFileService.getFileContent", f.FileID));
            // The other object's file is still listed, so delFile removed only f.
            Assert.Single((AttchFile[])server.Call(s, "IAttchFileService.getFiles", other.ObjectID));
        }

        private static AttchFile NewFile(string objectID, string name)
        {
            AttchFile f = new AttchFile();
            f.FileID = Guid.NewGuid().ToString("N");
            f.ObjectID = objectID;
            f.FileName = name;
            f.Title = "合同";
            f.FileType = "txt";
            f.Creater = "admin";
            // A fixed time lets the assertion on the listed CreateDate compare exactly.
            f.CreateDate = new DateTime(2024, 5, 6, 10, 0, 0);
            f.FileSize = 5;
            return f;
        }
    }
}
