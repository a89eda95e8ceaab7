/*
 * Exercises the remote file service through the session call path. Files it creates land under the
 * server root's files folder, and paths that climb out with .. are refused.
 */
using System;
using System.IO;
using System.Text;
using Ufida.T.EAP.Aop.Session;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class RemoteFileServiceTests
    {
        private readonly ServerFixture server;

        public RemoteFileServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void FilesAreKeptUnderTheServerFilesFolder()
        {
            UserSession s = server.Login("admin");
            const string f = "IRemoteFileSerivce.";
            Assert.True((bool)server.Call(s, f + "mkdir", "docs"));
            Assert.True((bool)server.Call(s, f + "create", "docs/a.txt", "你好"));
            // The relative path given to the service maps onto Root/files, which is checked here
            // on disk.
            Assert.True(File.Exists(Path.Combine(server.Root, "files/docs/a.txt")));
            Assert.True((bool)server.Call(s, f + "exist", "docs/a.txt"));
            Assert.Equal("你好", server.Call(s, f + "getStr", "docs/a.txt"));

            // append adds to the end of what create wrote, so the bytes read back are 1, 2, 3.
            server.Call(s, f + "create", "docs/b.bin", new byte[] { 1, 2 });
            server.Call(s, f + "append", "docs/b.bin", new byte[] { 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, server.Call(s, f + "get", "docs/b.bin"));

            Assert.True((bool)server.Call(s, f + "rename", "docs/a.txt", "docs/c.txt"));
            Assert.False((bool)server.Call(s, f + "exist", "docs/a.txt"));
            Assert.Equal("你好", server.Call(s, f + "getStr", "docs/c.txt"));
            // Once a.txt has been renamed away, renaming it again returns false instead of
            // throwing.
            Assert.False((bool)server.Call(s, f + "rename", "docs/a.txt", "docs/c.txt"));
            // docs now holds b.bin and c.txt.
            Assert.Equal(2, ((string[])server.Call(s, f + "GetFileName", "docs")).Length);

            // rm refuses a folder that still has files, with an IOException; after the two deletes
            // below it succeeds.
            Assert.Throws<IOException>(() => server.Call(s, f + "rm", "docs"));
            foreach (string name in new[] { "docs/b.bin", "docs/c.txt" })
                server.Call(s, f + "del", name);
            Assert.False((bool)server.Call(s, f + "exist", "docs/a.txt"));
            Assert.True((bool)server.Call(s, f + "rm", "docs"));
            Assert.False(Directory.Exists(Path.Combine(server.Root, "files/docs")));
        }

        [Fact]
        public void PathsOutsideTheFilesFolderAreRefused()
        {
            UserSession s = server.Login("admin");
            // The two refusals differ: create throws ArgumentException, while rename just returns
            // false.
            Assert.Throws<ArgumentException>(() => server.Call(s, "IRemoteFileSerivce.create", "../x.txt", "x"));
            Assert.False((bool)server.Call(s, "IRemoteFileSerivce.rename", "../config/a", "b"));
        }
    }
}
