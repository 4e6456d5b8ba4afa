// Stand-in for the host framework's module contract: the host creates each module it loads and calls Initialize.
namespace Intel.Composite.Interface
{
    public interface IModule
    {
        void Initialize();
    }
}
