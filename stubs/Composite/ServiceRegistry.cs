// Stand-in for the host framework's service registry: registers services by type or by discriminator and builds
// them through their public constructor, each parameter taken from the registry itself, the discriminator or a
// registered service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Intel.Composite.Interface
{
    public class ServiceRegistry : IServiceRegistry
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly Dictionary<Type, Lazy<object>> _sharedServices = new Dictionary<Type, Lazy<object>>();
        // interface -> (implementation, discriminator type)
        private readonly Dictionary<Type, KeyValuePair<Type, Type>> _discriminatedTypes = new Dictionary<Type, KeyValuePair<Type, Type>>();
        private readonly Dictionary<(Type, object), object> _discriminatedServices = new Dictionary<(Type, object), object>();
        private readonly object _objSynchronization = new object();

        public void RegisterServiceTypeByDiscriminator<TInterface, TImpl, TDiscriminator>() where TImpl : TInterface
        {
            lock (_objSynchronization)
            {
                _discriminatedTypes[typeof(TInterface)] = new KeyValuePair<Type, Type>(typeof(TImpl), typeof(TDiscriminator));
            }
        }

        public void RegisterServiceType<TInterface1, TImpl, TInterface2>() where TImpl : TInterface1, TInterface2
        {
            Lazy<object> sharedService = new Lazy<object>(() => _Create(typeof(TImpl), null));
            lock (_objSynchronization)
            {
                _sharedServices[typeof(TInterface1)] = sharedService;
                _sharedServices[typeof(TInterface2)] = sharedService;
            }
        }

        public void RegisterInstance<TInterface>(TInterface instance)
        {
            lock (_objSynchronization)
            {
                _instances[typeof(TInterface)] = instance;
            }
        }

        public T GetService<T>()
        {
            return (T)_Resolve(typeof(T));
        }

        public T GetServiceByDiscriminator<T>(object discriminator)
        {
            lock (_objSynchronization)
            {
                KeyValuePair<Type, Type> registration;
                if (discriminator == null
                    || !_discriminatedTypes.TryGetValue(typeof(T), out registration)
                    || !registration.Value.IsInstanceOfType(discriminator))
                {
                    return default(T);
                }

                object service;
                if (!_discriminatedServices.TryGetValue((typeof(T), discriminator), out service))
                {
                    service = _Create(registration.Key, discriminator);
                    _discriminatedServices[(typeof(T), discriminator)] = service;
                }
                return (T)service;
            }
        }

        private object _Resolve(Type serviceType)
        {
            Lazy<object> sharedService;
            lock (_objSynchronization)
            {
                object instance;
                if (_instances.TryGetValue(serviceType, out instance))
                {
                    return instance;
                }
                if (!_sharedServices.TryGetValue(serviceType, out sharedService))
                {
                    return null;
                }
            }
            return sharedService.Value;
        }

        private object _Create(Type implementationType, object discriminator)
        {
            ConstructorInfo constructor = implementationType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            object[] arguments = constructor.GetParameters().Select(parameter =>
                parameter.ParameterType.IsInstanceOfType(this) ? this
                : discriminator != null && parameter.ParameterType.IsInstanceOfType(discriminator) ? discriminator
                : _Resolve(parameter.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }
    }
}
