// Stand-in for the framework's target-state service (Intel.DAL.Services.TargetState): one device's state tree, its
// named containers and navigator table, and the resolution of dotted names (SNL) on it.
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.TargetState
{
    public interface IServiceTargetState
    {
        IStateFactory GetTargetStateFactory();

        Node GetDeviceNode();

        void CreateAndSetContainer(string strName, ECacheInvalidationTemporality eTemporality, ETargetStateContainerScope eScope);

        ITargetStateContainer GetContainerTemplate(string strName);

        IStateContainer GetContainer(string strName);

        void AddToNavigatorTable(string strName, IStateNav nav);

        List<TargetStatePackage> ResolveStateNavigationLanguageIntoTargetStatePackageList(string strSNL);
    }

    public class ServiceTargetState : IServiceTargetState, IStateVertexLoadable
    {
        private readonly LNode _deviceNode;
        private readonly IStateFactory _stateFactory = new StateFactory();
        private readonly Dictionary<string, TargetStateContainer> _containers = new Dictionary<string, TargetStateContainer>();
        private readonly Dictionary<string, List<IStateNav>> _navigatorTable = new Dictionary<string, List<IStateNav>>();
        private readonly List<IStateVertex> _loadedVertices = new List<IStateVertex>();

        public ServiceTargetState(LNodeThread deviceNode)
        {
            _deviceNode = deviceNode;
        }

        public IStateFactory GetTargetStateFactory()
        {
            return _stateFactory;
        }

        public Node GetDeviceNode()
        {
            return _deviceNode;
        }

        public void CreateAndSetContainer(string strName, ECacheInvalidationTemporality eTemporality, ETargetStateContainerScope eScope)
        {
            _containers[strName] = new TargetStateContainer();
        }

        public ITargetStateContainer GetContainerTemplate(string strName)
        {
            TargetStateContainer container;
            return _containers.TryGetValue(strName, out container) ? container : null;
        }

        public IStateContainer GetContainer(string strName)
        {
            return GetContainerTemplate(strName);
        }

        public void AddToNavigatorTable(string strName, IStateNav nav)
        {
            List<IStateNav> navs;
            if (!_navigatorTable.TryGetValue(strName, out navs))
            {
                navs = new List<IStateNav>();
                _navigatorTable[strName] = navs;
            }
            navs.Add(nav);
        }

        /// <summary>Grafts a loaded vertex into this device's tree.</summary>
        public void Load(IStateVertex vertex)
        {
            _loadedVertices.Add(vertex);
        }

        /// <summary>
        /// The first name picks a loaded vertex, each next name the descendants, at any depth, of the previous match;
        /// null where nothing matches.
        /// </summary>
        public List<TargetStatePackage> ResolveStateNavigationLanguageIntoTargetStatePackageList(string strSNL)
        {
            string[] names = strSNL.Split('.');
            List<IStateVertex> matches = StateNav.FindDescendants(_loadedVertices.Where(v => v.Name == names[0]), names.Skip(1));
            if (matches.Count == 0)
            {
                return null;
            }
            return matches.Select(v => new TargetStatePackage(new TargetStateNav(v, _deviceNode))).ToList();
        }
    }
}
