/*
 * Declares two families of locks keyed by an object id, plain and optimistic, and lists locks as
 * LockObj; ReleaseDeviantLock takes a cuid of the kind that LockObj.Cuid holds.
 */
using System.Collections.Generic;

namespace Ufida.T.EAP.Interface
{
    public interface IGranuleLockService
    {
        bool IsLocked(object id);
        void AddLock(object id);
        void ReleaseLock(object id);
        IList<LockObj> GetAllLocks();
        IList<LockObj> GetDeviantLocks();
        void ReleaseDeviantLock(string cuid, object id);
        bool IsOptimismLocked(object id);
        void EnterIntoOptimismLockCyc(object id);
        string AddOptimismLock(object id);
        void ReleaseOptimismLock(object id, bool success);
    }
}
