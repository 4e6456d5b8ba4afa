/*
 * Registers the ArchReg services with a service registry: the constructor stores the registry, and
 * Initialize performs both registrations, so nothing is registered until Initialize runs.
 */
using Intel.Composite.Interface;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.ArchReg.Impl
{
    /// <summary>
    ///     A class representing the ArchReg module
    /// </summary>
    public class ServiceArchRegModule : IModule
    {
        private static readonly ILog s_logger = LogManager.GetLogger(typeof (ServiceArchRegModule));

        private readonly IServiceRegistry _serviceRegistry;

        #region - Constructors -

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceRegistry"></param>
        public ServiceArchRegModule(IServiceRegistry serviceRegistry)
        {
            // Kept for Initialize; a null registry is not checked here and surfaces only as a
            // NullReferenceException once Initialize registers.
            _serviceRegistry = serviceRegistry;
        }

        #endregion

        #region - Implementation of IModule -

        public void Initialize()
        {
            _RegisterServices();
        }

        #endregion

        private void _RegisterServices()
        {
            s_logger.InfoFormat("_serviceRegistry.RegisterServiceType<IServiceArchReg, ServiceArchReg");
            // Keyed by LNodeThread; ServiceArchReg's constructor takes an LNodeThread as the
            // device node it queries and publishes events for.
            _serviceRegistry.RegisterServiceTypeByDiscriminator<IServiceArchReg, ServiceArchReg, LNodeThread>();

            // '2 combo' constructor interface registration
            _serviceRegistry.RegisterServiceType<IServiceTargetStateSetup, ServiceArchRegSetup, IServiceArchRegSetup>();
        }
    }
}
