using System;

namespace Ufida.T.EAP.Utils
{
    public static class TGuid
    {
        /// <summary>
        /// A new id, 36 characters with dashes.
        /// </summary>
        public static string NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A new id of 32 hex digits, fit for a name.
        /// </summary>
        public static string New32Guid()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
