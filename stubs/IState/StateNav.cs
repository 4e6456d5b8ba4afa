// Stand-in for the framework's state graph navigators (Intel.DAL.Common.IState): a position on a vertex, read and
// written through the bindings of the container it is pointed at.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Common.IState
{
    public interface IStateNav
    {
        string Name { get; }

        /// <summary>Dotted names from the topmost vertex down to this one.</summary>
        string Path { get; }

        IStateVertex Vertex { get; }

        IStateContainer Container { get; set; }

        bool HasValue { get; }

        int Size { get; }

        int ChildCount { get; }

        object ReadObj();

        void Write(BitData data);

        IStateNav Clone();

        bool MoveToParent();

        bool MoveToChild(string strName);

        List<IStateNav> GetNextGenNodes();

        bool TryGetTagValue(string strTagName, out string strValue);

        IEnumerable<string> GetAllInnateTags();

        IStateNavIterator Select(string strSNL);

        IStateNav SelectSingleNode(string strName);
    }

    public interface IStateNavIterator : IEnumerable<IStateNav>
    {
        int Count { get; }

        IStateNav Current { get; }

        void Reset();

        bool MoveNext();
    }

    public class StateNav : IStateNav
    {
        public StateNav(IStateVertex vertex)
        {
            Vertex = vertex;
        }

        public string Name
        {
            get { return Vertex.Name; }
        }

        public string Path
        {
            get
            {
                List<string> names = new List<string>();
                for (IStateVertex vertex = Vertex; vertex != null; vertex = vertex.Parent)
                {
                    names.Insert(0, vertex.Name);
                }
                return string.Join(".", names);
            }
        }

        public IStateVertex Vertex { get; private set; }

        public IStateContainer Container { get; set; }

        public bool HasValue
        {
            get { return Container != null && Container.GetDataStore(Vertex) != null; }
        }

        public int Size
        {
            get { return Vertex.Properties.BitIndices == null ? 0 : Vertex.Properties.BitIndices.Count; }
        }

        public int ChildCount
        {
            get { return Vertex.Children.Count; }
        }

        public object ReadObj()
        {
            return Container == null ? null : Container.GetObject(Vertex);
        }

        public void Write(BitData data)
        {
            BindDescriptorDataStoreValid dataStore = Container == null ? null : Container.GetDataStore(Vertex);
            if (dataStore == null)
            {
                throw new System.InvalidOperationException(string.Format("No data store is bound to '{0}'.", Path));
            }
            dataStore.Data.Write(data, dataStore.Offset);
        }

        public IStateNav Clone()
        {
            return _NavAt(Vertex);
        }

        public bool MoveToParent()
        {
            if (Vertex.Parent == null)
            {
                return false;
            }
            Vertex = Vertex.Parent;
            return true;
        }

        public bool MoveToChild(string strName)
        {
            StateChild child = Vertex.Children.FirstOrDefault(c => c.Name == strName);
            if (child == null)
            {
                return false;
            }
            Vertex = child.Vertex;
            return true;
        }

        public List<IStateNav> GetNextGenNodes()
        {
            return Vertex.Children.Select(c => _NavAt(c.Vertex)).ToList();
        }

        public bool TryGetTagValue(string strTagName, out string strValue)
        {
            strValue = null;
            return Vertex.Properties.Tags != null && Vertex.Properties.Tags.TryGetValue(strTagName, out strValue);
        }

        public IEnumerable<string> GetAllInnateTags()
        {
            return Vertex.Properties.Tags == null ? new List<string>() : Vertex.Properties.Tags.Keys.ToList();
        }

        /// <summary>Each dotted name matches the descendants, at any depth, of the previous match.</summary>
        public IStateNavIterator Select(string strSNL)
        {
            return new StateNavIterator(FindDescendants(new[] { Vertex }, strSNL.Split('.'))
                .Select(_NavAt));
        }

        public IStateNav SelectSingleNode(string strName)
        {
            return Select(strName).FirstOrDefault();
        }

        /// <summary>A navigator on that vertex, pointed at this one's container.</summary>
        private IStateNav _NavAt(IStateVertex vertex)
        {
            return new StateNav(vertex) { Container = Container };
        }

        public static List<IStateVertex> FindDescendants(IEnumerable<IStateVertex> starts, IEnumerable<string> names)
        {
            List<IStateVertex> matches = starts.ToList();
            foreach (string name in names)
            {
                List<IStateVertex> found = new List<IStateVertex>();
                foreach (IStateVertex match in matches)
                {
                    _CollectDescendants(match, name, found);
                }
                matches = found.Distinct().ToList();
            }
            return matches;
        }

        private static void _CollectDescendants(IStateVertex vertex, string name, List<IStateVertex> found)
        {
            foreach (StateChild child in vertex.Children)
            {
                if (child.Name == name)
                {
                    found.Add(child.Vertex);
                }
                _CollectDescendants(child.Vertex, name, found);
            }
        }
    }

    public class StateNavIterator : IStateNavIterator
    {
        private readonly List<IStateNav> _navs;
        private int _position = -1;

        public StateNavIterator(IEnumerable<IStateNav> navs)
        {
            _navs = navs.ToList();
        }

        public int Count
        {
            get { return _navs.Count; }
        }

        public IStateNav Current
        {
            get { return _navs[_position]; }
        }

        public void Reset()
        {
            _position = -1;
        }

        public bool MoveNext()
        {
            if (_position < _navs.Count)
            {
                _position++;
            }
            return _position < _navs.Count;
        }

        public IEnumerator<IStateNav> GetEnumerator()
        {
            return _navs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
