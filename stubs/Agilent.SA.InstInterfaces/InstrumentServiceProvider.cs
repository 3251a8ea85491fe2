// Stand-in for the instrument's service locator: a static registry the host fills with the services the engine
// fetches (Register<IPhysicsStatusProvider>(new PhysicsStatusProvider()), ...). A service nobody registered
// answers null, which the engine checks for in most places.
using System;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>Makes service the answer to GetService&lt;T&gt;(); null takes the service away again.</summary>
        public static void Register<T>(T service) where T : class
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>The service registered as T, or null.</summary>
        public static T GetService<T>() where T : class
        {
            lock (_services)
            {
                object service;
                _services.TryGetValue(typeof(T), out service);
                return (T)service;
            }
        }

        /// <summary>The same look-up as GetService: this registry never throws, so there is nothing more to guard.</summary>
        public static T SafeGetService<T>() where T : class
        {
            return GetService<T>();
        }
    }
}
