using System;

namespace Ufida.T.EAP.Aop.Imp
{
    /// <summary>
    /// Compression of a method's result on a network transport; this host has none.
    /// </summary>
    public enum CompressionLevel
    {
        None
    }

    /// <summary>
    /// NeedTran: the host runs the method inside a transaction of the call's database session.
    /// </summary>
    public enum AutoTran
    {
        NotSupported,
        NeedTran
    }

    /// <summary>
    /// need: the method works on the session's own instance of an IPersistService.
    /// </summary>
    public enum Persist
    {
        need = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServiceMethodAttribute : Attribute
    {
        private CompressionLevel compressionLevel;
        private AutoTran autoTran;
        private Persist persist;

        public CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
            set { compressionLevel = value; }
        }

        public AutoTran AutoTran
        {
            get { return autoTran; }
            set { autoTran = value; }
        }

        public Persist Persist
        {
            get { return persist; }
            set { persist = value; }
        }
    }

    /// <summary>
    /// A service that keeps state for its session: the host keeps one instance per session and
    /// calls init() before each of its Persist.need methods that return a value.
    /// </summary>
    public interface IPersistService
    {
        void init();
    }
}
