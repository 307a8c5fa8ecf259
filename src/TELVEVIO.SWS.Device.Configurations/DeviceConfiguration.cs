using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Interface;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.Device.Configurations
{
    /// <summary>
    /// The configuration objects of a device, in the order they were added.
    /// </summary>
    public class DeviceConfiguration : IDeviceConfiguration
    {
        private readonly List<IConfigObject> configObjects_ = new List<IConfigObject>();

        public void AddConfigObject(IConfigObject configObject)
        {
            configObjects_.Add(configObject);
        }

        public IConfigObject GetConfigObject(string key)
        {
            return configObjects_.FirstOrDefault(o => o.Key == key);
        }

        /// <summary>
        /// Cleans up every object and empties the configuration.
        /// </summary>
        public void Cleanup()
        {
            foreach (ICleanable configObject in configObjects_.OfType<ICleanable>())
            {
                configObject.Cleanup();
            }

            configObjects_.Clear();
        }

        public IEnumerator<IConfigObject> GetEnumerator()
        {
            return configObjects_.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
