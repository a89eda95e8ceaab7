/*
 * Hands out loggers that tag each message with a level and the logger's name and append it to one
 * shared file. Every logger calls Write, which builds the line first and then appends it under a
 * single lock.
 */
using System;
using System.IO;
using System.Text;
using Ufida.T.EAP.Aop.Util;

namespace Ufida.T.EAP.Logging
{
    public interface ILog
    {
        void Warn(string message);
        void Info(string message);
    }

    /// <summary>
    /// Hands out named loggers. Every logger appends to log/server.log under the server root.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Shared by all FileLog instances, so that concurrent writes in this process reach the
        /// file one at a time.
        /// </summary>
        private static readonly object fileLock = new object();

        public static ILog GetLogger(string name)
        {
            return new FileLog(name);
        }

        public static ILog GetLogger(Type type)
        {
            return new FileLog(type.FullName);
        }

        internal static void Write(string level, string name, string message)
        {
            // Each line is a timestamp to the millisecond, the level, the logger's name in
            // brackets and the message, ended by a newline.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + name + "] " + message + Environment.NewLine;
            lock (fileLock)
            {
                try
                {
                    string dir = Constants.getAbsolutePath("/log/");
                    Directory.CreateDirectory(dir);
                    // UTF8Encoding(false) writes no byte-order mark when the file is first
                    // created.
                    File.AppendAllText(dir + "server.log", line, new UTF8Encoding(false));
                }
                catch (IOException)
                {
                    // A log that can't be written must not break the call that logs.
                }
            }
        }

        private class FileLog : ILog
        {
            private readonly string name;

            public FileLog(string name)
            {
                this.name = name;
            }

            public void Warn(string message)
            {
                Write("WARN", name, message);
            }

            public void Info(string message)
            {
                Write("INFO", name, message);
            }
        }
    }
}
