// Stand-in for the framework's bit buffers (Intel.DAL.Common.BinaryUtilities): a value of a fixed number of bits.
using System.Globalization;
using System.Numerics;

namespace Intel.DAL.Common.BinaryUtilities
{
    public class BitData
    {
        public BitData(uint uiBits)
            : this(uiBits, BigInteger.Zero)
        {
        }

        /// <summary>The value is decimal, or hex after 0x.</summary>
        public BitData(uint uiBits, string strValue)
            : this(uiBits, strValue.Trim().StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)
                ? BigInteger.Parse("0" + strValue.Trim().Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : BigInteger.Parse(strValue, CultureInfo.InvariantCulture))
        {
        }

        public BitData(uint uiBits, long lValue)
            : this(uiBits, new BigInteger(lValue))
        {
        }

        private BitData(uint uiBits, BigInteger value)
        {
            Bits = uiBits;
            Value = value & _Mask(uiBits);
        }

        public uint Bits { get; }

        public BigInteger Value { get; private set; }

        /// <summary>Writes data at a bit offset; bits past this buffer's size are dropped.</summary>
        public void Write(BitData data, int iOffset)
        {
            BigInteger mask = _Mask(data.Bits) << iOffset;
            Value = ((Value & ~mask) | (data.Value << iOffset)) & _Mask(Bits);
        }

        private static BigInteger _Mask(uint uiBits)
        {
            return (BigInteger.One << (int)uiBits) - 1;
        }
    }
}
