/*
 * Feeds a script to ConsoleClient and checks one output line per command. A line is either "login
 * name" or "Interface.method args", where a quoted phrase is one argument and a value in
 * base64Binary tags is passed as binary. A failing command prints "error: " with the exception
 * type, and the client goes on with the next line.
 */
using System.IO;
using Ufida.T.EAP.Aop.Server;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class ConsoleClientTests
    {
        public ConsoleClientTests(ServerFixture server)
        {
        }

        [Fact]
        public void ServesCommandsLineByLine()
        {
            StringWriter output = new StringWriter();
            new ConsoleClient(output).Serve(new StringReader(
                "IGranuleLockService.IsLocked x\n" +
                "login admin\n" +
                "IGranuleLockService.AddLock \"console lock\"\n" +
                "IGranuleLockService.IsLocked \"console lock\"\n" +
                "IRemoteFileSerivce.create c.bin <base64Binary>aGk=</base64Binary>\n" +
                "IRemoteFileSerivce.getStr c.bin\n" +
                "IRemoteFileSerivce.GetFileName null\n" +
                "IGranuleLockService.nothing\n" +
                "login admin\n" +
                "IGranuleLockService.GetDeviantLocks\n" +
                "login nobody\n" +
                "IGranuleLockService.IsLocked x\n" +
                "quit\n" +
                "IGranuleLockService.IsLocked x\n"));
            string[] lines = output.ToString().TrimEnd().Split('\n');
            // The first command runs before any login.
            Assert.StartsWith("error: InvalidOperationException", lines[0]);
            Assert.StartsWith("ok ", lines[1]);
            // AddLock prints ok and IsLocked true; create returns true, and getStr returns the
            // content create wrote.
            Assert.Equal(new[] { "ok", "true", "true", "hi" }, new[] { lines[2].Trim(), lines[3].Trim(), lines[4].Trim(), lines[5].Trim() });
            Assert.Contains("c.bin</string>", lines[6]);
            Assert.StartsWith("error: MissingMethodException", lines[7]);
            // A second login leaves the first session's client gone, and its lock deviant.
            Assert.StartsWith("ok ", lines[8]);
            Assert.Contains("LOCK_console lock</Key>", lines[9]);
            Assert.Contains("<Conned>false</Conned>", lines[9]);
            // A failed login has ended the previous session all the same.
            Assert.StartsWith("error: ServiceError", lines[10]);
            Assert.StartsWith("error: InvalidOperationException", lines[11]);
            // quit stops reading, so the line after it gives no output: 12 lines for the 12
            // commands before quit.
            Assert.Equal(12, lines.Length);
        }
    }
}
