using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// EAPServer.exe: starts the server on the parent of its own folder and serves one client on
    /// standard input.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Server.Start(Path.GetDirectoryName(Application.StartupPath));
            StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            output.AutoFlush = true;
            output.WriteLine("EAPServer ready");
            new ConsoleClient(output).Serve(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8));
        }
    }
}
