using System;
using System.Collections;
using System.Globalization;

namespace Ufida.T.EAP.Dal
{
    /// <summary>
    /// Hands out the database sessions of this thread: one per data source, shared by everything
    /// a call does, and ended with the call.
    /// </summary>
    public static class DBSessionFactory
    {
        [ThreadStatic]
        private static Hashtable sessions;

        [ThreadStatic]
        private static int callDepth;

        /// <summary>
        /// The session of the current call on the clients' data source.
        /// </summary>
        public static DBSession getDBSession()
        {
            return getDBSession(DBConnectionFactory.DefaultDataSource);
        }

        /// <summary>
        /// The session on the named data source, or null when there is no such data source.
        /// </summary>
        public static DBSession getDBSession(string dsName)
        {
            DBInfo info = dsName == null ? null : (DBInfo)DBConnectionFactory.DBInfos[dsName];
            if (info == null)
                return null;
            if (sessions == null)
                sessions = new Hashtable();
            DBSession session = (DBSession)sessions[dsName];
            if (session == null)
            {
                session = new DBSession(info);
                sessions[dsName] = session;
            }
            return session;
        }

        internal static void enterCall()
        {
            callDepth++;
        }

        /// <summary>
        /// At the end of the outermost call the thread's sessions roll back what is left open and
        /// close.
        /// </summary>
        internal static void exitCall()
        {
            if (--callDepth > 0 || sessions == null)
                return;
            foreach (DBSession session in sessions.Values)
                session.close();
            sessions.Clear();
        }

        /// <summary>
        /// The SQL literal of a field's value: numbers as they are, everything else quoted.
        /// </summary>
        public static string getFieldValueString(string type, object value)
        {
            if (value == null || value is DBNull)
                return "null";
            switch (type)
            {
                case "Int":
                case "Double":
                case "Money":
                case "Bool":
                    if (value is bool)
                        return (bool)value ? "1" : "0";
                    string number = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                    if (number.Length == 0)
                        return "null";
                    if (number.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return "1";
                    if (number.Equals("false", StringComparison.OrdinalIgnoreCase))
                        return "0";
                    return decimal.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString();
            return "'" + text.Replace("'", "''") + "'";
        }
    }
}
