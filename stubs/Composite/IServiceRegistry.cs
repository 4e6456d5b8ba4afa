// Stand-in for the host framework's service registry: the contract that modules register their services with.
namespace Intel.Composite.Interface
{
    public interface IServiceRegistry
    {
        /// <summary>One TImpl per discriminator instance, created on first request.</summary>
        void RegisterServiceTypeByDiscriminator<TInterface, TImpl, TDiscriminator>() where TImpl : TInterface;

        /// <summary>One shared TImpl under both interfaces, created on first request.</summary>
        void RegisterServiceType<TInterface1, TImpl, TInterface2>() where TImpl : TInterface1, TInterface2;

        void RegisterInstance<TInterface>(TInterface instance);

        /// <summary>The registered instance or shared service, else null.</summary>
        T GetService<T>();

        /// <summary>The service registered by discriminator for this discriminator instance, else null.</summary>
        T GetServiceByDiscriminator<T>(object discriminator);
    }
}
