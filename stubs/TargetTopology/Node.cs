// Stand-in for the framework's target topology: the device nodes (a device thread among them) whose services the
// registry answers for.
using Intel.Composite.Interface;

namespace Intel.DAL.Services.TargetTopology
{
    public class Node
    {
        public string Name { get; set; }
    }

    public class LNode : Node
    {
        private readonly IServiceRegistry _serviceRegistry;

        public LNode(IServiceRegistry serviceRegistry, string name, string deviceType, string stepping)
        {
            _serviceRegistry = serviceRegistry;
            Name = name;
            DeviceType = deviceType;
            Stepping = stepping;
        }

        public string DeviceType { get; }

        public string Stepping { get; }

        /// <summary>The service that the registry holds for this node.</summary>
        public T GetService<T>()
        {
            return _serviceRegistry.GetServiceByDiscriminator<T>(this);
        }
    }

    public class LNodeThread : LNode
    {
        public LNodeThread(IServiceRegistry serviceRegistry, string name, string deviceType, string stepping)
            : base(serviceRegistry, name, deviceType, stepping)
        {
        }
    }
}
