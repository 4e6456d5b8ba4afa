// Stand-in for the framework's index list parser (Intel.DAL.Builders.Common.Impl): the indices that a
// comma-separated list of numbers and lo-hi ranges names.
using System;
using System.Globalization;
using Intel.DAL.Common.IState;

namespace Intel.DAL.Builders.Common.Impl
{
    public enum EIndexListFactorySide
    {
        eBinded,
    }

    public class IndexListStandard : IndexList
    {
        public IndexListStandard(string strIndices, EIndexListFactorySide eSide)
        {
            foreach (string strRange in strIndices.Split(','))
            {
                string[] bounds = strRange.Split('-');
                int iLow = int.Parse(bounds[0], CultureInfo.InvariantCulture);
                int iHigh = bounds.Length > 1 ? int.Parse(bounds[1], CultureInfo.InvariantCulture) : iLow;
                if (bounds.Length > 2 || iHigh < iLow)
                {
                    throw new FormatException(string.Format("'{0}' is not an index or a lo-hi range.", strRange));
                }
                for (int i = iLow; i <= iHigh; i++)
                {
                    Indices.Add(i);
                }
            }
        }
    }
}
