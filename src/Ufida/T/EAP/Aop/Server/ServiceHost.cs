/*
 * Finds and calls the service behind an interface method. The static constructor scans the
 * assembly once, mapping interface names to interfaces and each interface to the concrete class
 * that implements it. Invoke maps the interface method to the implementation's method and reads
 * ServiceMethodAttribute from there. It then binds the caller's session and wraps the call in a
 * database call scope, with a transaction when the attribute asks for one. When the call ends it
 * closes the transaction according to success and restores whatever session was bound before.
 * Instances are shared, except that an IPersistService gets one instance per session, kept as a
 * session attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ufida.T.EAP.Aop.Imp;
using Ufida.T.EAP.Aop.Session;
using Ufida.T.EAP.Dal;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// The host's part of a call: finds the class that implements the interface, keeps its
    /// instance, binds the caller's session and honours the method's ServiceMethod attribute.
    /// </summary>
    public static class ServiceHost
    {
        /// <summary>
        /// Each interface is keyed under its short name and its full name, ignoring case; if two
        /// interfaces share a short name, the one scanned last wins.
        /// </summary>
        private static readonly Dictionary<string, Type> interfaces = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// If two classes implement the same interface, the one scanned last wins.
        /// </summary>
        private static readonly Dictionary<Type, Type> implementations = new Dictionary<Type, Type>();
        /// <summary>
        /// Keyed by implementation type; holds the shared instance of each service that is not an
        /// IPersistService.
        /// </summary>
        private static readonly Hashtable instances = Hashtable.Synchronized(new Hashtable());

        static ServiceHost()
        {
            foreach (Type type in typeof(ServiceHost).Assembly.GetTypes())
            {
                if (!type.IsClass || type.IsAbstract)
                    continue;
                foreach (Type iface in type.GetInterfaces())
                {
                    // StartsWith also takes sub-namespaces such as Ufida.T.EAP.Interface.login.
                    if (iface.Namespace != null && iface.Namespace.StartsWith("Ufida.T.EAP.Interface"))
                    {
                        interfaces[iface.Name] = iface;
                        interfaces[iface.FullName] = iface;
                        // GetInterfaces also returns base interfaces, so they map to the class
                        // too; Invoke needs this for inherited methods, whose DeclaringType is the
                        // base interface.
                        implementations[iface] = type;
                    }
                }
            }
        }

        public static Type getInterface(string name)
        {
            Type iface;
            // An unknown name throws ArgumentException.
            if (!interfaces.TryGetValue(name, out iface))
                throw new ArgumentException("没有实现接口" + name + "的服务");
            return iface;
        }

        /// <summary>
        /// Calls interfaceName.methodName with arguments of the method's own types.
        /// </summary>
        public static object Invoke(UserSession session, string interfaceName, string methodName, params object[] args)
        {
            Type iface = getInterface(interfaceName);
            // The first overload whose parameters accept the arguments is called, with no scoring.
            foreach (MethodInfo method in getMethods(iface, methodName, args.Length))
            {
                if (accepts(method.GetParameters(), args))
                    return Invoke(session, iface, method, args);
            }
            throw new MissingMethodException(interfaceName, methodName);
        }

        /// <summary>
        /// The interface's methods of that name and number of parameters, inherited ones included.
        /// </summary>
        public static IList<MethodInfo> getMethods(Type iface, string methodName, int count)
        {
            List<MethodInfo> found = new List<MethodInfo>();
            // For an interface, GetInterfaces returns every interface it inherits; with iface
            // first, its own methods come before inherited ones.
            List<Type> types = new List<Type>(iface.GetInterfaces());
            types.Insert(0, iface);
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods())
                {
                    if (method.Name == methodName && method.GetParameters().Length == count)
                        found.Add(method);
                }
            }
            return found;
        }

        private static bool accepts(ParameterInfo[] parameters, object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // Null fits only reference types, and the arguments are not converted: a boxed
                // long does not fit an int parameter.
                if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i]))
                    return false;
            }
            return true;
        }

        public static object Invoke(UserSession session, Type iface, MethodInfo method, object[] args)
        {
            Type impl = implementations[method.DeclaringType];
            InterfaceMapping map = impl.GetInterfaceMap(method.DeclaringType);
            // The attribute is read from the implementing method, so an attribute placed on the
            // interface method has no effect.
            MethodInfo target = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, method)];
            ServiceMethodAttribute attr = (ServiceMethodAttribute)Attribute.GetCustomAttribute(target, typeof(ServiceMethodAttribute));

            // The previously bound session is restored in finally, so a call nested inside another
            // leaves the outer call's session in place.
            UserSession previous = SessionManager.getSession();
            SessionManager.bind(session);
            session.touch();
            // Paired with exitCall in finally, whatever happens inside.
            DBSessionFactory.enterCall();
            DBSession tranSession = null;
            bool success = false;
            try
            {
                object service = getInstance(session, impl);
                // What the session's instance handed out before and no call confirmed goes back
                // before it hands out more; a call that confirms (returns nothing) keeps it.
                if (attr != null && attr.Persist == Persist.need && service is IPersistService && method.ReturnType != typeof(void))
                    ((IPersistService)service).init();
                if (attr != null && attr.AutoTran == AutoTran.NeedTran)
                {
                    tranSession = DBSessionFactory.getDBSession();
                    tranSession.beginCallTransaction();
                }
                try
                {
                    object result = method.Invoke(service, args);
                    // Set only once Invoke returns, so any exception ends the transaction with
                    // success false.
                    success = true;
                    return result;
                }
                catch (TargetInvocationException e)
                {
                    // Rethrows the service's own exception with its original stack trace, in place
                    // of the reflection wrapper.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            finally
            {
                // The transaction is ended before the call scope is left and the session is
                // rebound.
                if (tranSession != null)
                    tranSession.endCallTransaction(success);
                DBSessionFactory.exitCall();
                SessionManager.bind(previous);
            }
        }

        /// <summary>
        /// One instance of each service; an IPersistService gets one per session.
        /// </summary>
        private static object getInstance(UserSession session, Type impl)
        {
            // The instance is stored as a session attribute under "service:" plus the class's full
            // name, so each session builds its own on first use.
            if (typeof(IPersistService).IsAssignableFrom(impl))
            {
                string key = "service:" + impl.FullName;
                object own = session.getAttribute(key);
                if (own == null)
                {
                    // true lets a non-public parameterless constructor be used.
                    own = Activator.CreateInstance(impl, true);
                    session.setAttribute(key, own);
                }
                return own;
            }
            // The lock keeps two callers from both creating an instance of the same service.
            lock (instances.SyncRoot)
            {
                object service = instances[impl];
                if (service == null)
                {
                    service = Activator.CreateInstance(impl, true);
                    instances[impl] = service;
                }
                return service;
            }
        }
    }
}
