using System;
using System.Text;

namespace Ufida.T.EAP.Utils
{
    public static class EncryptUtils
    {
        /// <summary>
        /// The text that Base64 holds, in the system's code page.
        /// </summary>
        public static string DecodeBase64(string text)
        {
            return Encoding.Default.GetString(Convert.FromBase64String(text));
        }
    }
}
