// Stand-in for the framework's index lists (Intel.DAL.Common.IState): ordered sets of bit indices.
using System.Collections;
using System.Collections.Generic;

namespace Intel.DAL.Common.IState
{
    public class IndexList : IEnumerable<int>
    {
        protected readonly List<int> Indices = new List<int>();

        public int Count
        {
            get { return Indices.Count; }
        }

        public IEnumerator<int> GetEnumerator()
        {
            return Indices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The indices 0 to size - 1.</summary>
    public class IndexListSizeBased : IndexListOffsetSize
    {
        public IndexListSizeBased(int iSize)
            : base(0, iSize)
        {
        }
    }

    /// <summary>The indices offset to offset + size - 1.</summary>
    public class IndexListOffsetSize : IndexList
    {
        public IndexListOffsetSize(int iOffset, int iSize)
        {
            Offset = iOffset;
            for (int i = 0; i < iSize; i++)
            {
                Indices.Add(iOffset + i);
            }
        }

        public int Offset { get; }
    }

    public static class IndexListConsts
    {
        public static readonly IndexList SINGLE_0 = new IndexListSizeBased(1);
    }
}
