/*
 * Gives callers file and directory operations confined to the files directory under the
 * application path. The constructor creates the files, backup and billTemplates directories when
 * they are missing. Every public method passes its name through getFullPath, which resolves it
 * under BASEPATH and throws ArgumentException for anything outside. Failures are logged as
 * warnings and rethrown, except in rename, which reports them as false. BASEPATH and BACKPATH are
 * public static fields, so changing them moves where all later calls resolve.
 */
using Ufida.T.EAP.Logging;
using System.IO;
using System.Text;
using System;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.ErrorInfo;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop;
using Ufida.T.EAP.Entity.DBhelper;
using Ufida.T.EAP.Aop.Util;

namespace Ufida.T.EAP.Services
{
    public class RemoteFileService : IRemoteFileSerivce
    {

        private static readonly ILog log = LogManager.GetLogger("远程文件服务");
        /// <summary>
        /// Only the constructor uses BACKPATH; no name is ever resolved against it.
        /// </summary>
        public static string BACKPATH = Constants.getAbsolutePath("/backup/");
        public static string BASEPATH = Constants.getAbsolutePath("/files/");

        public RemoteFileService()
        {
            initBaseDir();
            initBackUPDir();
            initBillTemplateDir();
        }

        private void initBaseDir()
        {

            if (!Directory.Exists(BASEPATH))
            {
                Directory.CreateDirectory(BASEPATH);
            }
        }


        private void initBackUPDir()
        {
            if (!Directory.Exists(BACKPATH))
            {
                Directory.CreateDirectory(BACKPATH);
            }
        }

        /// <summary>
        /// Plain concatenation puts billTemplates inside BASEPATH only while BASEPATH ends with a
        /// separator.
        /// </summary>
        private void initBillTemplateDir()
        {
            if (!Directory.Exists(BASEPATH + "billTemplates"))
            {
                Directory.CreateDirectory(BASEPATH + "billTemplates");
            }
        }

        /// <summary>
        /// Leading slashes are stripped so Path.Combine keeps the base, and a null name counts as
        /// empty; an empty BASEPATH means the current directory. With base C:\app\files\, /a/b.txt
        /// gives C:\app\files\a\b.txt, while ../x resolves to C:\app\x and throws. A drive-rooted
        /// name such as D:\x still replaces the base in Combine and fails the same check.
        /// </summary>
        private static string getFullPath(string name)
        {
            string basePath = Path.GetFullPath(BASEPATH.Length == 0 ? "." : BASEPATH);
            string baseDir = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, BASEPATH.Length == 0 && string.IsNullOrEmpty(name) ? "." : (name ?? "").TrimStart('/', '\\')));
            // Comparing with baseDir plus a separator keeps a sibling such as C:\app\files2 from
            // passing as inside C:\app\files; case is ignored, and the base itself is allowed.
            if (!fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(baseDir, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("文件路径超出文件目录: " + name);
            }
            return fullPath;
        }

        public bool exist(string fileName)
        {

            return File.Exists(getFullPath(fileName));
        }

        /// <summary>
        /// FileMode.Create replaces an existing file, and Encoding.Default matches what getStr
        /// reads with. Returns true or throws, never false, as do the other write methods.
        /// </summary>
        public bool create(string fileName, string str)
        {
            try
            {
                FileStream fs = new FileStream(getFullPath(fileName), FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, Encoding.Default);
                try
                {
                    sw.Write(str);
                }
                finally
                {
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw ex;
            }

        }
        /// <summary>
        /// A null buffer throws on Length and is rethrown.
        /// </summary>
        public bool create(string fileName, byte[] buffer)
        {
            try
            {
                FileStream ofstream = new FileStream(getFullPath(fileName), FileMode.Create, FileAccess.Write);

                try
                {
                    ofstream.Write(buffer, 0, buffer.Length);
                }
                finally
                {
                    ofstream.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }
        }
        /// <summary>
        /// FileMode.Append creates a missing file and writes after its end, so chunks sent in order
        /// build up one file.
        /// </summary>
        public bool append(string fileName, byte[] buffer)
        {
            try
            {
                FileStream ofstream = new FileStream(getFullPath(fileName), FileMode.Append, FileAccess.Write);

                try
                {
                    ofstream.Write(buffer, 0, buffer.Length);
                }
                finally
                {
                    ofstream.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }
        }

        public byte[] get(string fileName)
        {
            try
            {

                FileStream fs = new FileStream(getFullPath(fileName), FileMode.Open, FileAccess.Read);

                // The int cast requires the file to fit in one array, and the whole file is
                // expected from one Read call; any other count throws.
                int fileLength = (int)fs.Length;
                byte[] bt = new byte[fileLength];

                try
                {
                    int numBytesToRead = fileLength;   // 设置要读取的字节数
                    int numBytesRead = fs.Read(bt, 0, numBytesToRead);
                    if (numBytesRead != fileLength)
                    {
                        throw new Exception("文件读取不完整");
                    }
                }
                finally
                {
                    fs.Close();
                }

                return bt;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }
        }

        public string getStr(string fileName)
        {
            try
            {
                string text = null;
                FileStream fs = new FileStream(getFullPath(fileName), FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                try
                {
                    text = sr.ReadToEnd();
                }
                finally
                {
                    sr.Close();
                }
                return text;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// CreateDirectory also creates missing parent directories; an existing directory is left
        /// as it is.
        /// </summary>
        public bool mkdir(string path)
        {
            try
            {
                string fullPath = getFullPath(path);
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }
        }
        /// <summary>
        /// Without the recursive flag, Directory.Delete removes only an empty directory and throws
        /// otherwise; a missing directory still returns true.
        /// </summary>
        public bool rm(string path)
        {
            try
            {
                string fullPath = getFullPath(path);
                if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath);
                }
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }
        }


        /// <summary>
        /// FileInfo.Delete does nothing for a missing file, so this returns true in that case too.
        /// </summary>
        public bool del(string fileName)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(getFullPath(fileName));
                fileInfo.Delete();
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }

        }



        /// <summary>
        /// Returns the absolute paths of the files directly in the directory, not those in
        /// subdirectories.
        /// </summary>
        public string[] GetFileName(string path)
        {
            try
            {
                return Directory.GetFiles(getFullPath(path));
            }
            catch (Exception e)
            {
                log.Warn(e.Message);
                throw e;
            }

        }

        public bool rename(string filenameold, string filenamenew)
        {
            try
            {
                // Moves the file, so the old name is gone. An existing target makes Move throw.
                // Every error, including a path outside the base, returns false instead of being
                // rethrown.
                File.Move(getFullPath(filenameold), getFullPath(filenamenew));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
