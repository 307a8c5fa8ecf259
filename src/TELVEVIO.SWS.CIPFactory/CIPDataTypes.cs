using System;
using System.Globalization;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.CIPFactory
{
    /// <summary>
    /// An array of unnamed elements of one elementary type.
    /// </summary>
    public class CIPArrayType : ICIPCompositeDataType
    {
        private readonly CIPElementaryType[] elements_;

        public CIPArrayType(string elementTypeName, int elementSize, int count)
        {
            ElementTypeName = elementTypeName;
            elements_ = Enumerable.Range(0, count).Select(i => new CIPElementaryType(elementSize)).ToArray();
        }

        public string Name
        {
            get { return "ARRAY"; }
        }

        /// <summary>
        /// The element values, separated by commas.
        /// </summary>
        public string Value
        {
            get { return string.Join(",", elements_.Select(e => e.Value)); }
        }

        public string ElementTypeName { get; private set; }

        public uint ElementsCount
        {
            get { return (uint)elements_.Length; }
        }

        public ICIPDataType GetElement(uint index)
        {
            return elements_[index];
        }

        internal byte[] GetBuffer()
        {
            return elements_.SelectMany(e => e.Bytes).ToArray();
        }

        /// <summary>
        /// Reads the elements from the buffer at the offset and returns the offset behind them.
        /// </summary>
        internal int SetBuffer(byte[] buffer, int offset)
        {
            foreach (CIPElementaryType element in elements_)
            {
                Buffer.BlockCopy(buffer, offset, element.Bytes, 0, element.Bytes.Length);
                offset += element.Bytes.Length;
            }

            return offset;
        }
    }

    /// <summary>
    /// An unsigned number of one to four bytes, little-endian.
    /// </summary>
    public class CIPElementaryType : ICIPDataType
    {
        public CIPElementaryType(int size)
        {
            Bytes = new byte[size];
        }

        /// <summary>
        /// Array elements have no name.
        /// </summary>
        public string Name
        {
            get { return null; }
        }

        /// <summary>
        /// The number as decimal text; setting a number that does not fit throws.
        /// </summary>
        public string Value
        {
            get
            {
                return Bytes.Reverse().Aggregate(0u, (number, b) => (number << 8) | b).ToString(CultureInfo.InvariantCulture);
            }

            set
            {
                uint number = uint.Parse(value, CultureInfo.InvariantCulture);
                if (Bytes.Length < 4 && number >> (8 * Bytes.Length) != 0)
                {
                    throw new OverflowException(string.Format("{0} does not fit in {1} byte(s).", value, Bytes.Length));
                }

                for (int i = 0; i < Bytes.Length; i++, number >>= 8)
                {
                    Bytes[i] = (byte)number;
                }
            }
        }

        internal byte[] Bytes { get; private set; }
    }
}
