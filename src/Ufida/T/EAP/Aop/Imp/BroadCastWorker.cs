using System;
using Ufida.T.EAP.Aop.Session;

namespace Ufida.T.EAP.Aop.Imp
{
    /// <summary>
    /// Who a broadcast is for. ALL, APP, CS, BO and ABC reach every client; OTHERFLAT every
    /// client but the caller; USER and USER_BROADCAST the caller alone, unless a session
    /// condition names the sessions.
    /// </summary>
    public enum BroadCastTarget
    {
        ALL,
        APP,
        CS,
        BO,
        ABC,
        OTHERFLAT,
        USER,
        USER_BROADCAST
    }

    /// <summary>
    /// What reaches a session: the event, the object or message it concerns, and its data.
    /// </summary>
    [Serializable]
    public class BroadCastMessage
    {
        public string EventName;
        public object Name;
        public object Data;

        public override string ToString()
        {
            return EventName + " " + (Name == null ? "null" : Name.ToString()) + " " + (Data == null ? "null" : Data.ToString());
        }
    }

    public static class BroadCastWorker
    {
        public static void broadcast(object data, string objectName, string eventName, BroadCastTarget target)
        {
            deliver(data, objectName, eventName, target, null, null);
        }

        /// <summary>
        /// Delivers to the sessions whose attribute conditionName holds conditionValue.
        /// </summary>
        public static void broadcastWithSessionCondition(object data, object message, string eventName, BroadCastTarget target, string conditionName, object conditionValue)
        {
            deliver(data, message, eventName, target, conditionName, conditionValue == null ? "" : conditionValue.ToString());
        }

        private static void deliver(object data, object name, string eventName, BroadCastTarget target, string conditionName, string conditionValue)
        {
            UserSession caller = SessionManager.getSession();
            BroadCastMessage message = new BroadCastMessage();
            message.EventName = eventName;
            message.Name = name;
            message.Data = data;
            foreach (UserSession session in SessionManager.getSessions())
            {
                if (conditionName != null)
                {
                    object value = session.getAttribute(conditionName);
                    if (value == null || !value.ToString().Equals(conditionValue, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else if (target == BroadCastTarget.OTHERFLAT && session == caller)
                {
                    continue;
                }
                else if ((target == BroadCastTarget.USER || target == BroadCastTarget.USER_BROADCAST) && session != caller)
                {
                    continue;
                }
                session.addMessage(message);
            }
        }
    }
}
