using System.Collections.Generic;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Enum;

namespace TELVEVIO.SWS.Device.Core.Base
{
    /// <summary>
    /// A relay in one of the six slots, with its two guard links of up to 32 devices.
    /// </summary>
    public class Relay
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Relay" /> class. A relay that can take
        /// devices starts with empty lists for its guard links 0 and 1.
        /// </summary>
        /// <param name="relayId">The relay id.</param>
        /// <param name="canAddDevice">Whether devices can be added to the relay.</param>
        public Relay(DeviceType relayId, bool canAddDevice)
        {
            RelayId = relayId;
            GuardLinks = new Dictionary<int, Dictionary<int, DeviceInfo>>();
            if (canAddDevice)
            {
                GuardLinks.Add(0, new Dictionary<int, DeviceInfo>());
                GuardLinks.Add(1, new Dictionary<int, DeviceInfo>());
            }

            GlInputvalues = new[] { new InputData(new uint[InputData.TagCount]), new InputData(new uint[InputData.TagCount]) };
        }

        public DeviceType RelayId { get; set; }

        public string CatalogNum { get; set; }

        public bool IsWarning { get; set; }

        public bool IsRelayIdMismatched { get; set; }

        public bool IsAddedFromMachine { get; set; }

        /// <summary>
        /// Devices by guard link key (0 or 1) and device node (1..32).
        /// </summary>
        public Dictionary<int, Dictionary<int, DeviceInfo>> GuardLinks { get; private set; }

        /// <summary>
        /// The last input values read for guard links 0 and 1.
        /// </summary>
        public InputData[] GlInputvalues { get; private set; }
    }
}
