using System.IO;

namespace Ufida.T.EAP.Aop.Util
{
    public static class Constants
    {
        /// <summary>
        /// True when calls come in through a web front end; this server serves its clients
        /// directly, so it stays false.
        /// </summary>
        public static bool WebCall = false;

        private static string rootPath;

        /// <summary>
        /// The server's root folder: the parent of the folder that holds EAPServer.exe, unless
        /// the start sets another.
        /// </summary>
        public static string RootPath
        {
            get
            {
                if (rootPath == null)
                {
                    rootPath = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Constants).Assembly.Location));
                }
                return rootPath;
            }
            set { rootPath = value.TrimEnd('/', '\\'); }
        }

        /// <summary>
        /// The path under the server root; a trailing separator is kept, so that callers can
        /// append file names.
        /// </summary>
        public static string getAbsolutePath(string relative)
        {
            return RootPath + relative.Replace('\\', '/');
        }
    }
}
