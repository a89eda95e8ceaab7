/*
 * Reads licence values from a hardware lock through native exports of UFZ5sgv.dll and
 * yytong11.dll. GetDogSub first runs Verify, which hashes yytong11.dll in the system directory
 * with MD5, compares the result to the stored signature, and then asks yytong11.dll to check
 * UFZ5sgv.dll. Only then does it read the product serial and an encoded year-month, and return
 * either the module value or a trial marker. The encoded form is (year − 2000) × 100 + month;
 * StrToLog produces it and logToStr reverses it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using Ufida.T.EAP.ErrorInfo;
using System.Runtime.InteropServices;

namespace Ufida.T.EAP.Services
{
    public class DogInvoke
    {
        /// <summary>
        /// 硬件锁签名
        /// </summary>
        private static byte[] hsss={0xc4,0x73,0xc3,0x49,0x1a,0x19 ,0x5d ,0xd5 ,0x61 ,0x02 ,0x5c ,0xf7 ,0x43,0x65 ,0x13 ,0x6a};
        
        /// <summary>
        /// ReadZF takes a code and the log date and returns an int. GetDogSub calls it with "RC",
        /// "EI", "OO" and the module ID.
        /// </summary>
        [DllImport("UFZ5sgv.dll",EntryPoint="ReadZF")]
        public static extern int ReadZF(String szSubID,String szLogDate);
        
        [DllImport("yytong11.dll",EntryPoint="VerifyFile")]
        public static extern int VerifyFile(String szFileName);

        [DllImport("UFZ5sgv.dll",EntryPoint="ReadID")]
        public static extern int ReadID(out string szSubID);

        [DllImport("UFZ5sgv.dll",EntryPoint="SaveFile")]
        public static extern int SaveFile(String szFile);

        /// <summary>
        /// Returns 0 with "dogVerifyError" when Verify fails. When the "RC" value equals
        /// productSeri, n is the "EI" value minus the encoded logDate. If n is above 1, it returns
        /// the module value with null output. If n is 0 or 1, it returns the module value and puts
        /// the "EI" value, as text, in output. If n is below 0, it returns 0 with "isTryPlatForm".
        /// A serial mismatch returns the "OO" value with "isTryPlatForm".
        /// </summary>
        public int GetDogSub(string moduleID, int productSeri, string logDate, out string output)
        {
            if(!Verify())
            {
                output = "dogVerifyError";
                return 0;
            }

            int vmid = 0;
            int tempSeri = 0;
            tempSeri = ReadZF("RC", logDate);
            if (tempSeri == productSeri)
            {
                int i = ReadZF("EI", logDate);
                // n counts months only within one year, because the encoding jumps at a year end:
                // December to the following January gives 89, not 1.
                int n = i - StrToLog(logDate);
                if(n > 1)
                {
                    vmid = ReadZF(moduleID, logDate);
                    output = null;
                    return vmid;
                }
                else if (n <= 1 && n >= 0)
                {
                    output = logToStr(i);
                    vmid = ReadZF(moduleID, logDate);
                    return vmid;
                }
                else
                {
                    vmid = 0;
                    output = "isTryPlatForm";
                    return vmid; 
                }
            }
            else
            {
                vmid = ReadZF("OO", logDate);
                output="isTryPlatForm";
                return vmid;
            }
        }
        /// <summary>
        /// Any exception, such as a missing file, yields false, and VerifyFile must return 0 for
        /// the check to pass.
        /// </summary>
        private bool Verify()
        {
            try
            {
                string path = Environment.SystemDirectory;
                string File1 = path + "\\yytong11.dll";
                MD5 md1 = new MD5CryptoServiceProvider();
                byte[] f1 = getBytes(File1);
                byte[] vmid1 = md1.ComputeHash(f1);
                if (!vmidEqual(vmid1, hsss)) return false;
                int i = VerifyFile(path + "\\UFZ5sgv.dll");
                if (i == 0)
                {
                    return true;
                }
                return false;
                
            }
            catch
            {
                return false;
            }
        }
                /// <summary>
        /// 比较两个verify id 是否相等
        /// </summary>
        /// <param name="vmid1"></param>
        /// <param name="vmid2"></param>
        /// <returns></returns>
        private bool vmidEqual(byte[] vmid1, byte[] vmid2)
        {
            // Compares byte by byte and stops at the first difference. A null array or differing
            // lengths count as unequal.
            if(vmid1 == null || vmid2 == null)
                return false;
            if(vmid1.Length!=vmid2.Length)
                return false;
            bool equal = true;
            for(int i=0; i<vmid1.Length;i++)
            {
                if(vmid1[i] != vmid2[i])
                {
                    equal =false;
                    break;
                }
            }
            return equal;
        }

        /// <summary>
        /// 文件转为byte[]
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <returns></returns>
        private byte[] getBytes(string fileName)
        {
            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                // The whole file is read in a single call. A short read throws, and the stream is
                // closed in finally either way.
                int titlesize = (int) fileStream.Length;
                byte[] data = new byte[titlesize];
                try
                {
                    int r = fileStream.Read(data, 0, titlesize);
                    if (r != titlesize)
                    {
                        throw new Exception("文件读取不完整");
                    }
                }
                finally
                {
                    fileStream.Close();
                }
                return data;
            
            }
            catch(Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 加密日期转为yyyy.xx格式
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        private string logToStr(int log)
        {
            // The month is not zero-padded, so an encoded value ending in 07 becomes the year
            // followed by ".7".
            int year = log / 100;
            year = 2000 + year;
            int month = log % 100;
            return year + "." + month;
        }
        /// <summary>
        /// yyyy.xx格式的日期转为数字格式
        /// </summary>
        /// <param name="logDate"></param>
        /// <returns></returns>
        private int StrToLog(string logDate)
        {
            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read, and GetDogSub does not catch this.
            DateTime date = DateTime.Parse(logDate);
            int year = date.Year;
            int month = date.Month;
            int month_log =(year - 2000) * 100 + month;
            return month_log;
        }
    }
}
