/*
 * Provides two kinds of data locks shared across sessions. Pessimistic locks are entries in
 * GSDCContent under "LOCK_" plus the id. The owning thread adds and removes them, and they can be
 * listed with their session, user and client IP, or force-removed when their owner has gone.
 * Optimistic locks live in GSMCContent under "OPTIMISMLOCK_" plus the id, one OptimismLockObject
 * per participant. A caller enters the cycle, marks a save point with AddOptimismLock before
 * writing and ends with ReleaseOptimismLock, while others learn through IsOptimismLocked that a
 * save happened after they entered.
 */
using System;
using System.Collections.Generic;
using Ufida.T.EAP.Interface;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Logging;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Aop.Server;
using Ufida.T.EAP.Aop.Util;
using Ufida.T.EAP.Interface.login;
using Ufida.T.EAP.Aop.Handler;

namespace Ufida.T.EAP.Services
{
    [Serializable]
    public class GranuleLockService : IGranuleLockService
    {
        private const String LOCKSTRING = "LOCK_";
        private const String OPTIMISMLOCKSTRING = "OPTIMISMLOCK_";
        private static readonly Ufida.T.EAP.Logging.ILog log = Ufida.T.EAP.Logging.LogManager.GetLogger("数据锁服务");
        /// <summary>
        /// Presence alone decides; the stored value is never inspected.
        /// </summary>
        public bool IsLocked(Object id)
        {
            object value = GSDCContent.getAttribute(LOCKSTRING + id);
            if (value != null)
            {
                return true;
            }
            else
                return false;
        }

        public void AddLock(Object id)
        {
            // The stored value is just the prefix string; only the entry's existence and owner
            // matter.
            GSDCContent.setAttributeByOwnerThread(LOCKSTRING + id, LOCKSTRING);
        }
        public void ReleaseLock(Object id)
        {
            GSDCContent.removeAttributeByOwnerThread(LOCKSTRING + id);
        }
        public IList<LockObj> GetAllLocks()
        {
            IList<LockObj> lis = new List<LockObj>();
            // Works on a copy of the shared table, so locks added or removed meanwhile do not
            // break the enumeration.
            System.Collections.Hashtable clo = (System.Collections.Hashtable)GSDCContent.Values.Clone();
            foreach (ShareKey sk in clo.Keys)
            {
                string cuid = sk.Cuid;
                object k = sk.Key;
                // Only pessimistic lock keys pass this prefix test; other shared attributes are
                // skipped.
                if (k == null || !k.ToString().StartsWith(LOCKSTRING))
                {
                    continue;
                }

                LockObj lockObj = new LockObj();
                lockObj.Cuid = cuid;
                lockObj.Key = k;
                // A failed session lookup is ignored, and the lock is still listed without user
                // and timeout details.
                try
                {
                    UserSession session = SessionManager.getSession(cuid);
                    if (session != null)
                    {
                        lockObj.User = (LoginUser)session["user"];
                        lockObj.SessionTimeOut = SessionManager.IsDirtySessionID(cuid);
                    }
                }
                catch
                {
                }
                // Client IP and kicked state come from the connection handler, which is looked up
                // only outside web-call mode.
                if (!Constants.WebCall)
                {
                    ServiceHandler handler = ServiceHandlerRegisterCenter.getHandler(cuid);
                    if (handler != null)
                    {
                        lockObj.Ip = handler.IpStr;
                        if (handler.Kicked)
                        {
                            lockObj.Conned = false;
                        }
                    }
                }
                lis.Add(lockObj);

            }
            return lis;
        }
        /// <summary>
        /// Lists locks whose owner looks gone: in web-call mode those whose session id is dirty,
        /// otherwise those whose handler was kicked. Any exception during the lookup lists the lock
        /// as timed out, while a lock with no session is not listed at all.
        /// </summary>
        public IList<LockObj> GetDeviantLocks()
        {
            IList<LockObj> lis = new List<LockObj>();
            System.Collections.Hashtable clo = (System.Collections.Hashtable)GSDCContent.Values.Clone();
            foreach (ShareKey sk in clo.Keys)
            {
                string cuid = sk.Cuid;
                object k = sk.Key;
                if (k == null || !k.ToString().StartsWith(LOCKSTRING))
                {
                    continue;
                }

                LockObj lockObj = new LockObj();
                lockObj.Cuid = cuid;
                lockObj.Key = k;
                try
                {
                    UserSession session = SessionManager.getSession(cuid);
                    if (session != null)
                    {
                        lockObj.User = (LoginUser)session["user"];
                        lockObj.SessionTimeOut = SessionManager.IsDirtySessionID(cuid);
                        if (!Constants.WebCall)
                        {
                            ServiceHandler handler = ServiceHandlerRegisterCenter.getHandler(cuid);
                            lockObj.Ip = handler.IpStr;
                            if (handler.Kicked)
                            {
                                lockObj.Conned = false;
                                lis.Add(lockObj);
                            }
                        }
                        else
                        {
                            if (lockObj.SessionTimeOut)
                            {
                                lis.Add(lockObj);
                            }
                        }
                    }
                }
                catch
                {
                    lockObj.SessionTimeOut = true;
                    lis.Add(lockObj);
                }
            }
            return lis;
        }
        /// <summary>
        /// Removes matching entries directly from the shared table rather than through the
        /// owner-thread removal used by ReleaseLock; id is compared with the stored key as is, so
        /// the Key reported in a LockObj is what matches here.
        /// </summary>
        public void ReleaseDeviantLock(string cuid, Object id)
        {
            System.Collections.Hashtable clo = (System.Collections.Hashtable)GSDCContent.Values.Clone();
            foreach (ShareKey sk in clo.Keys)
            {
                if (sk.Cuid.Equals(cuid) && sk.Key.Equals(id))
                {
                    GSDCContent.Values.Remove(sk);
                }
            }
        }
        /// <summary>
        /// True when any participant entry on this key has SavePoint set and a save point time
        /// later than its own entry time; an empty list means nobody is in the cycle.
        /// </summary>
        public bool IsOptimismLocked(Object id)
        {
            bool rt = false;
            System.Collections.IList ops = GSMCContent.getAttributeByUserKey(OPTIMISMLOCKSTRING + id);
            if (ops.Count == 0)
            {
                return false;
            }
            foreach (OptimismLockObject op in ops)
            {
                // Example: B enters at 110 ms and A takes a save point at 200; B's entry gets
                // SavePointTime 200 and SavePoint true, and 110 < 200 reports the lock.
                if (op.EnterInTime < op.SavePointTime)
                {
                    if (op.SavePoint)
                    {
                        rt = true;
                    }
                }
            }
            return rt;
        }

        public void EnterIntoOptimismLockCyc(Object id)
        {
            OptimismLockObject oo = new OptimismLockObject();
            oo.Id = id;
            // Ticks are 100 ns units, so dividing by 10000 gives milliseconds; SavePointTime stays
            // -1 until a save point is marked.
            oo.EnterInTime = DateTime.Now.Ticks / 10000;
            GSMCContent.setAttribute(OPTIMISMLOCKSTRING + id, oo);
        }
        public string AddOptimismLock(Object id)
        {
            string rt = null;
            try
            {
                // Without an entry from EnterIntoOptimismLockCyc for this owner, the call is
                // refused with a message instead of taking the lock.
                OptimismLockObject oo = (OptimismLockObject)GSMCContent.getAttributeByOwnerThread(OPTIMISMLOCKSTRING + id);
                if (oo == null)
                    return "别的用户已经加锁,不允许此操作!";
                //尝试加锁
                long spt = DateTime.Now.Ticks / 10000;//抓取时间戳
                System.Collections.IList ops =
                    GSMCContent.getAttributeByUserKey(OPTIMISMLOCKSTRING + id);
                // The caller's own entry is taken out of the list, so only the other participants
                // are stamped below.
                ops.Remove(oo);
                if (ops.Count > 0)
                {
                    foreach (OptimismLockObject op in ops)
                    {
                        // Stamping happens only when both the caller and the other entry still
                        // have no save point (-1); entries already tied to a save point keep
                        // theirs.
                        if (op.SavePointTime == oo.SavePointTime)
                        {
                            if (op.SavePointTime == -1)
                            {
                                op.SavePoint = true;
                                op.SavePointTime = spt;
                            }
                        }
                    }
                }

                oo.SavePoint = true;
                oo.SavePointTime = spt;
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                rt = "错误:" + ex.Message;
            }
            // Null means the save point was taken; any non-null string is a message for the user.
            return rt;
        }
        /// <summary>
        /// The caller's entry is removed in both cases. On success, every entry carrying the
        /// caller's save point time is cleared from the table, so those participants must enter the
        /// cycle again. On failure they stay, but their SavePoint flag is cleared, so
        /// IsOptimismLocked no longer reports them.
        /// </summary>
        public void ReleaseOptimismLock(Object id, bool success)
        {
            OptimismLockObject oo = (OptimismLockObject)GSMCContent.getAttributeByOwnerThread(OPTIMISMLOCKSTRING + id);
            if (oo != null)
            {
                if (success)
                {
                    GSMCContent.removeAttributeByOwnerThread(OPTIMISMLOCKSTRING + id);
                    System.Collections.IList ops =
                        GSMCContent.getAttributeByUserKey(OPTIMISMLOCKSTRING + id);
                    if (ops.Count > 0)
                    {
                        foreach (OptimismLockObject op in ops)
                        {
                            if (op.SavePointTime == oo.SavePointTime)
                            {
                                GSMCContent.clearKeyAndValueByUserValue(op);
                            }
                        }
                    }
                }
                else
                {
                    GSMCContent.removeAttributeByOwnerThread(OPTIMISMLOCKSTRING + id);
                    System.Collections.IList ops =
                        GSMCContent.getAttributeByUserKey(OPTIMISMLOCKSTRING + id);
                    if (ops.Count > 0)
                    {
                        foreach (OptimismLockObject op in ops)
                        {
                            if (op.SavePointTime == oo.SavePointTime)
                            {
                                op.SavePoint = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-participant record in which -1 means a time is not set; SavePoint is set when a save
        /// point is taken on the key, on the saver's entry and on the stamped waiting entries
        /// alike.
        /// </summary>
        [Serializable]
        private class OptimismLockObject
        {
            private Object id = null;
            private long enterInTime = -1;
            private bool savePoint = false;
            private long savePointTime = -1;
            public long SavePointTime
            {
                get { return savePointTime; }
                set { savePointTime = value; }
            }

            public bool SavePoint
            {
                get { return savePoint; }
                set { savePoint = value; }
            }

            public Object Id
            {
                get { return id; }
                set { id = value; }
            }

            public long EnterInTime
            {
                get { return enterInTime; }
                set { enterInTime = value; }
            }
        }
    }
}
