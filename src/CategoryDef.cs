/*
 * Holds one category name as a read-write property; the class and the property both carry
 * IStateReflect, and the class is serializable.
 */
using System;
using Intel.DAL.Common.IState;
using Intel.DAL.Common.IState.Lib;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using log4net;

namespace Intel.DAL.Services.ArchReg.Impl
{
    [Serializable]
    [IStateReflect]
    internal class CategoryDef
    {
        [IStateReflect]
        public String Name
        {
            set; get;
        }
    }
}
