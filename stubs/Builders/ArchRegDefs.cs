// Stand-in for the framework's register definition builders (Intel.DAL.Builders): the physical, logical and index
// register definitions that the ArchReg service builds from the target definitions and answers queries with.
using System.Collections.Generic;
using System.Globalization;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Common.IState;

namespace Intel.DAL.Builders
{
    public class BaseArchRegDef
    {
        public string Name { get; set; }

        public int Length { get; set; }

        public int StartLocation { get; set; }

        public ECacheType CacheType { get; set; }

        public bool Visible { get; set; } = true;

        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

        public BaseArchRegDef ArchRegParent { get; set; }

        public Dictionary<string, BaseArchRegDef> ArchRegChildren { get; } = new Dictionary<string, BaseArchRegDef>();

        public Dictionary<EArchRegOperation, Dictionary<EArchRegSideEffectLocation, List<ArchRegSideEffect>>> SideEffects { get; }
            = new Dictionary<EArchRegOperation, Dictionary<EArchRegSideEffectLocation, List<ArchRegSideEffect>>>();

        public IndexList WriteBackRanges { get; set; } = new IndexList();

        /// <summary>Name from the definition node; Length, StartLocation, CacheType and Visible from its tags where present.</summary>
        public void Init(IStateNav ArchRegDefNav, IStateNav ArchRegInternalDefNav)
        {
            string strValue;
            Name = ArchRegDefNav.Name;
            if (ArchRegDefNav.TryGetTagValue("Length", out strValue))
            {
                Length = int.Parse(strValue, CultureInfo.InvariantCulture);
            }
            if (ArchRegDefNav.TryGetTagValue("StartLocation", out strValue))
            {
                StartLocation = int.Parse(strValue, CultureInfo.InvariantCulture);
            }
            if (ArchRegDefNav.TryGetTagValue("CacheType", out strValue))
            {
                CacheType = (ECacheType)System.Enum.Parse(typeof(ECacheType), strValue, true);
            }
            if (ArchRegDefNav.TryGetTagValue("Visible", out strValue))
            {
                Visible = bool.Parse(strValue);
            }
        }
    }

    public class PhysicalArchRegDef : BaseArchRegDef
    {
        /// <summary>-1 while unset.</summary>
        public long DefaultCacheValue { get; set; } = -1;

        public BitStreamDef ReadBitstream { get; set; }

        public BitStreamDef WriteBitstream { get; set; }
    }

    public class PhysicalIndexArchRegDef : PhysicalArchRegDef
    {
    }

    public class LogicalArchRegDef : BaseArchRegDef
    {
        public LogicalArchRegDef()
        {
        }

        public LogicalArchRegDef(BaseArchRegDef parent)
        {
            ArchRegParent = parent;
        }

        /// <summary>The nearest physical ancestor.</summary>
        public PhysicalArchRegDef PhysicalParent
        {
            get
            {
                for (BaseArchRegDef ancestor = ArchRegParent; ancestor != null; ancestor = ancestor.ArchRegParent)
                {
                    if (ancestor is PhysicalArchRegDef)
                    {
                        return (PhysicalArchRegDef)ancestor;
                    }
                }
                return null;
            }
        }
    }

    public class LogicalIndexArchRegDef : LogicalArchRegDef
    {
        /// <summary>The topmost of its chain of logical index parents; itself where its parent is not one.</summary>
        public LogicalIndexArchRegDef LogicalIndexRoot
        {
            get
            {
                LogicalIndexArchRegDef root = this;
                while (root.ArchRegParent is LogicalIndexArchRegDef)
                {
                    root = (LogicalIndexArchRegDef)root.ArchRegParent;
                }
                return root;
            }
        }
    }
}
