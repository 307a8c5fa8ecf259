using System.Collections.Generic;
using TELVEVIO.SWS.Device.Core.Base;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.Device.Core.Interface
{
    /// <summary>
    /// The device data as its helpers, the simulator and the online session see it.
    /// </summary>
    public interface IDeviceData
    {
        Series Revision { get; }

        Dictionary<int, Relay> Relays { get; }

        IConfigObject PreConfigDataObject { get; }

        IDeviceConfiguration DeviceConfiguration { get; }

        /// <summary>
        /// Key of the input object read while online.
        /// </summary>
        string ActiveInputObjectKey { get; }

        IConfigObject CreateConfigObject(string configKey);

        void Log(LogType logLevel, string typeName, object message, params object[] args);
    }

    /// <summary>
    /// Writes the configuration to the simulator session file and uploads objects from it.
    /// </summary>
    public interface IDeviceSimulator
    {
        bool UploadConfigObject(IConfigObject configObject);

        void WriteToSimulator();
    }

    /// <summary>
    /// The configuration objects of a device.
    /// </summary>
    public interface IDeviceConfiguration : IEnumerable<IConfigObject>, ICleanable
    {
        void AddConfigObject(IConfigObject configObject);

        /// <summary>
        /// The object with the key, or null when there is none.
        /// </summary>
        IConfigObject GetConfigObject(string key);
    }

    /// <summary>
    /// Something that releases what it holds.
    /// </summary>
    public interface ICleanable
    {
        void Cleanup();
    }
}
