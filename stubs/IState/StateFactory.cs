// Stand-in for the framework's state graph factory (Intel.DAL.Common.IState): creates vertices and navigators, joins
// vertices, and binds objects and data stores into a navigator's container.
namespace Intel.DAL.Common.IState
{
    public interface IStateEdge
    {
    }

    public interface IStateFactory
    {
        IStateVertex CreateVertex(NodeProps properties, string strName);

        IStateNav CreateNavAtFirstInstances(IStateVertex vertex);

        void AddChild(IStateVertex parent, IStateVertex child, string strName, int iOffset);

        void AddChild(IStateVertex parent, IStateVertex child, string strName, IndexListOffsetSize startKey);

        void AddChild(IStateVertex parent, IStateVertex child, string strName, IndexList indexKey, IndexListOffsetSize startKey, int iLength, IStateEdge edge);

        void SetObjectBinding(IStateNav nav, object obj, EPerm ePerms);

        void SetDataStoreBinding(IStateNav nav, BindDescriptorDataStoreValid dataStore);
    }

    public class StateFactory : IStateFactory
    {
        public IStateVertex CreateVertex(NodeProps properties, string strName)
        {
            return new StateVertex(strName, properties);
        }

        public IStateNav CreateNavAtFirstInstances(IStateVertex vertex)
        {
            return new StateNav(vertex);
        }

        public void AddChild(IStateVertex parent, IStateVertex child, string strName, int iOffset)
        {
            ((StateVertex)parent).AddChild(strName, (StateVertex)child, iOffset);
        }

        public void AddChild(IStateVertex parent, IStateVertex child, string strName, IndexListOffsetSize startKey)
        {
            AddChild(parent, child, strName, startKey.Offset);
        }

        public void AddChild(IStateVertex parent, IStateVertex child, string strName, IndexList indexKey, IndexListOffsetSize startKey, int iLength, IStateEdge edge)
        {
            AddChild(parent, child, strName, startKey.Offset);
        }

        public void SetObjectBinding(IStateNav nav, object obj, EPerm ePerms)
        {
            nav.Container.BindObject(nav.Vertex, obj);
        }

        public void SetDataStoreBinding(IStateNav nav, BindDescriptorDataStoreValid dataStore)
        {
            nav.Container.BindDataStore(nav.Vertex, dataStore);
        }
    }
}
