using System;
using System.Globalization;

namespace Ufida.T.EAP.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// The integer a value holds; null, or text that is no integer, gives 0.
        /// </summary>
        public static int object2int(object value)
        {
            if (value == null || value is DBNull)
                return 0;
            if (value is string)
            {
                int n;
                return int.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
