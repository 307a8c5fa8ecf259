using System.Globalization;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.Device.Core.Def
{
    /// <summary>
    /// Input words of one guard link. Each link has three words in the input object: the status
    /// (bit 0 active, bit 1 diagnostic active, bit 2 faulted), the diagnostic node mask and the
    /// faulted node mask, where bit n stands for device node n + 1.
    /// </summary>
    public struct InputData
    {
        /// <summary>
        /// Number of input words per guard link.
        /// </summary>
        public const int TagCount = 3;

        public InputData(uint[] inputTags) : this()
        {
            InputTags = inputTags;
        }

        /// <summary>
        /// Reads the words of guard link glSlot (1 or 2) of relay relaySlot (1..6) from an input
        /// object.
        /// </summary>
        public InputData(IConfigObject configObject, int relaySlot, int glSlot)
            : this(Enumerable.Range(((relaySlot - 1) * 2 + glSlot - 1) * TagCount, TagCount)
                .Select(i => uint.Parse(configObject.GetValue(string.Format("{0}/Data/ARRAY/{1}UDINT", configObject.Key, i)), CultureInfo.InvariantCulture))
                .ToArray())
        {
        }

        public uint[] InputTags { get; private set; }

        public int Active
        {
            get { return (int)(InputTags[0] & 1); }
        }

        public int DiagnosticActive
        {
            get { return (int)((InputTags[0] >> 1) & 1); }
        }

        public int Faulted
        {
            get { return (int)((InputTags[0] >> 2) & 1); }
        }

        public uint DiagnosticNode
        {
            get { return InputTags[1]; }
        }

        public uint FaultedNode
        {
            get { return InputTags[2]; }
        }
    }
}
