using TELVEVIO.SWS.Device.Core.Enum;

namespace TELVEVIO.SWS.Device.Core.Base
{
    /// <summary>
    /// A device on a guard link node.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(DeviceType deviceId)
        {
            DeviceId = deviceId;
        }

        public DeviceType DeviceId { get; private set; }

        public string DeviceCatalogNum { get; set; }

        public bool IsWarning { get; set; }

        public bool IsDeviceIdMismatched { get; set; }

        public bool IsAddedFromMachine { get; set; }
    }
}
