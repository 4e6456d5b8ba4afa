using System;
using Intel.DAL.Common.IState.Lib;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.ArchReg.Impl
{
    /// <summary>
    /// Private Helper
    /// held during data structure construction information reflection sparsing
    /// </summary>
    [Serializable]
    [IStateReflect]
    internal class BitStreamTargetDefsLoader
    {
        /// <summary>
        /// Both fields start empty rather than null, so an entry that never sets them still reads
        /// as a string.
        /// </summary>
        [IStateReflect]
        public String Read = String.Empty;
        [IStateReflect]
        public String Write = String.Empty;
    }
}
