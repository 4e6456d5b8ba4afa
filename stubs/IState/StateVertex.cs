// Stand-in for the framework's state graph (Intel.DAL.Common.IState): a vertex, its properties and its children,
// each child under a name and at a bit offset in its parent (-1: none).
using System.Collections.Generic;

namespace Intel.DAL.Common.IState
{
    public interface IStateVertex
    {
        string Name { get; }

        NodeProps Properties { get; }

        IStateVertex Parent { get; }

        IReadOnlyList<StateChild> Children { get; }
    }

    public class NodeProps
    {
        public Dictionary<string, string> Tags { get; set; }

        public IndexList BitIndices { get; set; }

        public bool HasTag(string strTagName)
        {
            return Tags != null && Tags.ContainsKey(strTagName);
        }
    }

    public class StateChild
    {
        public StateChild(string name, IStateVertex vertex, int offset)
        {
            Name = name;
            Vertex = vertex;
            Offset = offset;
        }

        public string Name { get; }

        public IStateVertex Vertex { get; }

        public int Offset { get; }
    }

    public class StateVertex : IStateVertex
    {
        private readonly List<StateChild> _children = new List<StateChild>();

        public StateVertex(string name, NodeProps properties)
        {
            Name = name;
            Properties = properties ?? new NodeProps();
        }

        public string Name { get; }

        public NodeProps Properties { get; }

        public IStateVertex Parent { get; private set; }

        public IReadOnlyList<StateChild> Children
        {
            get { return _children; }
        }

        /// <summary>The text of a definitions element, which IStateReflector reads.</summary>
        public string Text { get; set; }

        internal void AddChild(string name, StateVertex child, int offset)
        {
            child.Parent = this;
            _children.Add(new StateChild(name, child, offset));
        }
    }
}
