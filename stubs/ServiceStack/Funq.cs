// Replacement for the Funq container of ServiceStack: one registered instance per type, and the
// filling of a new service's public settable properties from those instances.
using System;
using System.Collections.Generic;

namespace Funq
{
    public class Container
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void Register<TService>(TService instance)
        {
            lock (instances) instances[typeof(TService)] = instance;
        }

        public TService TryResolve<TService>()
        {
            return (TService)TryResolve(typeof(TService));
        }

        public object TryResolve(Type type)
        {
            lock (instances) return instances.TryGetValue(type, out var instance) ? instance : null;
        }

        /// <summary>Sets each public settable property of the instance that a registered instance fits.</summary>
        public void AutoWire(object instance)
        {
            foreach (var property in instance.GetType().GetProperties())
            {
                var value = property.CanWrite ? TryResolve(property.PropertyType) : null;
                if (value != null) property.SetValue(instance, value, null);
            }
        }
    }
}
