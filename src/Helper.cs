/*
 * Turns device data into values of the "00040065" configuration object and holds index arithmetic
 * shared with PersistenceOperater. All values go into one DeviceId byte array: each relay id sits
 * at its slot number minus one, and guard link devices start at index 6, in blocks of 64 per relay
 * and 32 per guard link. SaveToCipObject drives the write by passing each relay to SetRelayValue.
 * For Series B it goes on through SetGuardLinkValue and SetDeviceValue, which place each device
 * with CalculateFullNameIndex.
 */
using TELVEVIO.SWS.Device.Core;
using TELVEVIO.SWS.Device.Core.Base;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
using System.Collections.Generic;
using System.Linq;

namespace TELVEVIO.SWS.Device.DataManager
{
    public class Helper
    {
        /// <summary>
        /// All arguments are one-based. For example, relay 2, guard link 2, device 3 gives 64 + 32
        /// + 2 + 6 = 104, and relay 1, guard link 1, device 1 gives 6.
        /// </summary>
        public static int CalculateFullNameIndex(int relayIndex, int guardLinkIndex, int deviceIndex)
        {
            return (relayIndex - 1) * 64 + (guardLinkIndex - 1) * 32 + deviceIndex - 1 + 6;
        }

        /// <summary>
        /// Takes a global one-based guard link number, counting two per relay. Guard link 3, device
        /// 1 gives 64 + 6 = 70, the same as relay 2, guard link 1, device 1 in the three-argument
        /// form.
        /// </summary>
        public static int CalculateFullNameIndex(int guardLinkIndex, int deviceIndex)
        {
            return (guardLinkIndex - 1) * 32 + 6 + deviceIndex - 1;
        }

        public static IConfigObject SaveToCipObject(IDeviceData deviceData)
        {
            if (deviceData.PreConfigDataObject == null)
            {
                return null;
            }

            // Without pre-configuration data there is nothing to build on, so null is returned
            // instead of an object.
            var configDataObject = deviceData.CreateConfigObject("00040065");
            foreach (var relay in deviceData.Relays)
            {
                SetRelayValue(deviceData, relay, configDataObject);
            }

            return configDataObject;
        }

        /// <summary>
        /// True only for an ascending run 1, 2, 3 and so on with no gaps, or for an empty list. For
        /// example, {1,2,4} and {2,1,3} both fail, and so does {1,1}.
        /// </summary>
        public static bool CheckConsecutive(IList<int> keys)
        {
            if (!keys.Any())
            {
                return true;
            }

            if (keys.Min() != 1)
            {
                return false;
            }

            // Subtracting each element's position gives one constant value for a consecutive
            // ascending run; for {1,2,3} it gives 1,1,1. Any second distinct value means a gap, a
            // duplicate or a break in order.
            var diff = keys.Select((i, j) => i - j).Distinct().Skip(1);
            return !diff.Any();
        }

        /// <summary>
        /// The guard link index is zero-based, with two per relay: index 0 gives relay 1, slot 1,
        /// and index 3 gives relay 2, slot 2.
        /// </summary>
        public static void GetRelaySlotGlSlotByGlIndex(int guardLinkIndex, out int relaySlot, out int guardLinkSlot)
        {
            relaySlot = guardLinkIndex / 2 + 1;
            guardLinkSlot = (guardLinkIndex % 2) + 1;
        }

        private static void SetRelayValue(IDeviceData deviceData, KeyValuePair<int, Relay> relay, IConfigObject configDataObject)
        {
            if (deviceData == null)
            {
                return;
            }

            // Relay keys are one-based slot numbers, so slot 1 lands in array element 0.
            configDataObject.SetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", relay.Key - 1), ((int)relay.Value.RelayId).ToString());
            // Only Series B stores guard link devices; other revisions get relay ids alone.
            if (deviceData.Revision.Equals(Series.B))
            {
                SetGuardLinkValue(deviceData, relay, configDataObject);
            }
        }

        private static void SetGuardLinkValue(IDeviceData deviceData, KeyValuePair<int, Relay> relay, IConfigObject configDataObject)
        {
            foreach (var guardLink in relay.Value.GuardLinks)
            {
                foreach (var device in guardLink.Value)
                {
                    SetDeviceValue(deviceData, relay, guardLink, device, configDataObject);
                }
            }
        }

        /// <summary>
        /// Sets the device value to config data object
        /// </summary>
        /// <param name="deviceData">IDeviceData</param>
        /// <param name="relay">The relay.</param>
        /// <param name="guardLink">The guard link.</param>
        /// <param name="device">The device info.</param>
        /// <param name="configDataObject">The CipObject.</param>
        private static void SetDeviceValue(IDeviceData deviceData, KeyValuePair<int, Relay> relay, KeyValuePair<int, Dictionary<int, DeviceInfo>> guardLink, KeyValuePair<int, DeviceInfo> device, IConfigObject configDataObject)
        {
            // Guard link keys are zero-based here, so the key is raised by one to fit
            // CalculateFullNameIndex. Relay 1, guard link key 0, device 1 lands at index 6.
            configDataObject.SetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", CalculateFullNameIndex(relay.Key, guardLink.Key + 1, device.Key)), ((int)device.Value.DeviceId).ToString());
        }
    }
}
