// Stand-in for the framework's register definition builders (Intel.DAL.Builders.ArchReg): cache types, operations,
// side effects and bitstreams of a register definition.
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.IState.Lib;

namespace Intel.DAL.Builders.ArchReg
{
    public enum ECacheType
    {
        eNotCacheable,
        eCacheable,
        eIndexed,
    }

    public enum EArchRegOperation
    {
        eRead,
        eWrite,
    }

    public enum EArchRegSideEffectLocation
    {
        eBefore,
        eAfter,
    }

    [IStateReflect]
    public class ArchRegSideEffect
    {
        [IStateReflect]
        public EArchRegSideEffectLocation Location { get; set; }

        [IStateReflect]
        public string Method { get; set; }

        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
    }

    public class BitStreamDef
    {
        public List<string> BitStreamDefinition { get; } = new List<string>();
    }

    public static class BitstreamHandler
    {
        /// <summary>The text's comma-separated entries, trimmed.</summary>
        public static List<string> GetBitStreams(string strBitStreams)
        {
            return strBitStreams.Split(',').Select(s => s.Trim()).ToList();
        }
    }
}
