/*
 * Tests record locks shared between sessions. It covers a pessimistic lock that one session holds
 * and others see, a lock left by a disconnected session and released by another, and the
 * optimistic lock where the first save after entry wins. FindLock searches a lock list by key, and
 * the keys carry the prefix LOCK_ before the record name. Separate logins a and b let the tests
 * check which session owns a lock.
 */
using System.Collections.Generic;
using System.Threading;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Interface;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class GranuleLockServiceTests
    {
        private readonly ServerFixture server;

        public GranuleLockServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void LockTakenInOneSessionIsSeenFromAnother()
        {
            UserSession a = server.Login("a");
            UserSession b = server.Login("b");
            server.Call(a, "IGranuleLockService.AddLock", "rec1");
            Assert.True((bool)server.Call(b, "IGranuleLockService.IsLocked", "rec1"));

            IList<LockObj> locks = (IList<LockObj>)server.Call(b, "IGranuleLockService.GetAllLocks");
            LockObj held = FindLock(locks, "LOCK_rec1");
            Assert.Equal(a.ID, held.Cuid);
            Assert.Equal("a", held.User.LoginID);
            Assert.Equal("127.0.0.1", held.Ip);

            // A release from b leaves a's lock in place, and only a's own release frees it.
            server.Call(b, "IGranuleLockService.ReleaseLock", "rec1");
            Assert.True((bool)server.Call(b, "IGranuleLockService.IsLocked", "rec1"));
            server.Call(a, "IGranuleLockService.ReleaseLock", "rec1");
            Assert.False((bool)server.Call(b, "IGranuleLockService.IsLocked", "rec1"));
        }

        [Fact]
        public void LockOfADisconnectedClientIsDeviantAndCanBeReleased()
        {
            UserSession gone = server.Login("gone");
            UserSession admin = server.Login("admin");
            server.Call(gone, "IGranuleLockService.AddLock", "rec2");
            server.Call(admin, "IGranuleLockService.AddLock", "rec3");
            // gone's session is disconnected while its lock on rec2 remains.
            Ufida.T.EAP.Aop.Server.Server.Disconnect(gone);

            // Only locks whose session is no longer connected are listed as deviant, so admin's
            // rec3 is not among them.
            IList<LockObj> deviant = (IList<LockObj>)server.Call(admin, "IGranuleLockService.GetDeviantLocks");
            LockObj dead = FindLock(deviant, "LOCK_rec2");
            Assert.False(dead.Conned);
            Assert.Null(FindLock(deviant, "LOCK_rec3"));

            // The release takes the dead session's ID and the full key with its prefix.
            server.Call(admin, "IGranuleLockService.ReleaseDeviantLock", dead.Cuid, dead.Key);
            Assert.False((bool)server.Call(admin, "IGranuleLockService.IsLocked", "rec2"));
            server.Call(admin, "IGranuleLockService.ReleaseLock", "rec3");
        }

        [Fact]
        public void FirstSaveWinsTheOptimisticLock()
        {
            UserSession a = server.Login("a");
            UserSession b = server.Login("b");
            server.Call(a, "IGranuleLockService.EnterIntoOptimismLockCyc", "rec4");
            // Both sessions enter the cycle, and entering alone does not lock the record.
            server.Call(b, "IGranuleLockService.EnterIntoOptimismLockCyc", "rec4");
            Assert.False((bool)server.Call(a, "IGranuleLockService.IsOptimismLocked", "rec4"));
            Thread.Sleep(5); // a save counts when it comes after the entry, in milliseconds

            // a's save returns null on success, and from then on b sees the record as locked.
            Assert.Null(server.Call(a, "IGranuleLockService.AddOptimismLock", "rec4"));
            Assert.True((bool)server.Call(b, "IGranuleLockService.IsOptimismLocked", "rec4"));
            server.Call(a, "IGranuleLockService.ReleaseOptimismLock", "rec4", true);

            // After a's release, b's save still returns the refusal text instead of null, because
            // a's save came first. The refusal is returned, not thrown.
            Assert.Equal("别的用户已经加锁,不允许此操作!", server.Call(b, "IGranuleLockService.AddOptimismLock", "rec4"));
            Assert.False((bool)server.Call(b, "IGranuleLockService.IsOptimismLocked", "rec4"));
        }

        private static LockObj FindLock(IList<LockObj> locks, string key)
        {
            foreach (LockObj l in locks)
                if (key.Equals(l.Key))
                    return l;
            return null;
        }
    }
}
