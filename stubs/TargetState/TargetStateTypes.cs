// Stand-in for the framework's target-state contracts (Intel.DAL.Services.TargetState): the containers, packages,
// enumerations and setup contract that the ArchReg service uses.
using System.Collections.Generic;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.TargetState
{
    public enum EStateAccessType
    {
        ERead,
        ECacheOnly,
    }

    public enum ECacheInvalidationTemporality
    {
        eNever,
        eOnTargetRun,
    }

    public enum ETargetStateContainerScope
    {
        ePerThread,
    }

    public interface ITargetStateContainer : IStateContainer
    {
    }

    public class TargetStateContainer : StateContainer, ITargetStateContainer
    {
    }

    /// <summary>A navigator on a device's state, which knows its device node.</summary>
    public class TargetStateNav : StateNav
    {
        public TargetStateNav(IStateVertex vertex, LNode deviceNode)
            : base(vertex)
        {
            DeviceNode = deviceNode;
        }

        public LNode DeviceNode { get; }
    }

    public class TargetStatePackage
    {
        public TargetStatePackage(TargetStateNav targetStateNav)
        {
            TargetStateNav = targetStateNav;
        }

        public TargetStateNav TargetStateNav { get; }
    }

    public class TargetStateLoader
    {
    }

    public interface IServiceTargetStateSetup
    {
        void LoadVertex(IServiceTargetState TargetStateService, IStateVertexLoadable LoadableVertex);

        List<TargetStateLoader> LoadOnTreeInitialization(Node TargetDevice);
    }
}

namespace Intel.DAL.Services.TargetState.Properties
{
    public class TargetState
    {
        public static TargetState Default { get; } = new TargetState();

        public string EStateAccessTypeTag
        {
            get { return "EStateAccessType"; }
        }
    }
}
