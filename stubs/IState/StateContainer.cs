// Stand-in for the framework's state containers (Intel.DAL.Common.IState): the objects and data stores bound to the
// vertices of a state graph, and the contract of a graph that takes a loaded vertex.
using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Common.IState
{
    public enum EPerm
    {
        eRead,
        eReadWrite,
    }

    public class BindDescriptorDataStoreValid
    {
        public bool IsValid { get; set; }

        public BitData Data { get; set; }

        public int Offset { get; set; }

        public EPerm Perms { get; set; }
    }

    public interface IStateContainer
    {
        void BindObject(IStateVertex vertex, object obj);

        void BindDataStore(IStateVertex vertex, BindDescriptorDataStoreValid dataStore);

        object GetObject(IStateVertex vertex);

        BindDescriptorDataStoreValid GetDataStore(IStateVertex vertex);
    }

    public class StateContainer : IStateContainer
    {
        private readonly Dictionary<IStateVertex, object> _objects = new Dictionary<IStateVertex, object>();
        private readonly Dictionary<IStateVertex, BindDescriptorDataStoreValid> _dataStores = new Dictionary<IStateVertex, BindDescriptorDataStoreValid>();

        public void BindObject(IStateVertex vertex, object obj)
        {
            _objects[vertex] = obj;
        }

        public void BindDataStore(IStateVertex vertex, BindDescriptorDataStoreValid dataStore)
        {
            _dataStores[vertex] = dataStore;
        }

        public object GetObject(IStateVertex vertex)
        {
            object obj;
            return _objects.TryGetValue(vertex, out obj) ? obj : null;
        }

        public BindDescriptorDataStoreValid GetDataStore(IStateVertex vertex)
        {
            BindDescriptorDataStoreValid dataStore;
            return _dataStores.TryGetValue(vertex, out dataStore) ? dataStore : null;
        }
    }

    public interface IStateVertexLoadable
    {
        void Load(IStateVertex vertex);
    }
}
