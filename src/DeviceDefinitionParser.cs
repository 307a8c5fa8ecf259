/*
 * Answers lookups against the relay catalogue held in the device metadata XML. The AvailableRelays
 * property loads and deserializes that catalogue once, caches it in a static field, and every
 * public method reads from that cache. Entries are grouped by connection, and each holds relay
 * definitions that list the devices they accept. Enum arguments are matched by comparing their
 * integer value, written as a decimal string, with the text in these entries. GetRelayDefinition
 * is the shared lookup that GetCatalogNum, VerifyRelayId and CanAddDeviceToRelay build on.
 */
using TELVEVIO.SWS.CIPFactory;
using TELVEVIO.SWS.Device.Core;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.DataManager.RelayDefinitions;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace TELVEVIO.SWS.Device.DataManager
{
    public class DeviceDefinitionParser
    {
        #region Private Fields

        /// <summary>
        /// The path is relative to the loaded root element, so the catalogue must be a direct child
        /// of the file's root.
        /// </summary>
        private const string AvailableRelaysXPath = "./AvailableRelays";
        /// <summary>
        /// Filled on the first read of AvailableRelays and never reset, so later changes to the
        /// metadata file are not picked up.
        /// </summary>
        private static AvailableRelays _availableRelays;

        #endregion

        #region Properties

        public static AvailableRelays AvailableRelays
        {
            get
            {
                if (_availableRelays == null)
                {
                    var element = XElement.Load(DeviceMetaData.PsXmlPath);

                    // The selected subtree is turned back into text so XmlSerializer can read it
                    // with AvailableRelays as the document root.
                    var availableRelaysXml = element.XPathSelectElement(AvailableRelaysXPath).ToString();

                    // The element text is encoded as UTF-8, which the reader assumes without an XML
                    // declaration.
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(availableRelaysXml)))
                    {
                        using (var rs = System.Xml.XmlReader.Create(ms))
                        {
                            var xs = new XmlSerializer(typeof(AvailableRelays));
                            _availableRelays = (AvailableRelays)xs.Deserialize(rs);
                        }
                    }
                }

                return _availableRelays;
            }
        }
        #endregion


        #region Public

        /// <summary>
        /// Tries the relay definitions first; when the id is not a relay, it falls back to the
        /// devices those relays accept, and ends with an empty string.
        /// </summary>
        public static string GetCatalogNum(DeviceType deviceId, ConnectionAttr connection)
        {
            // These two types get the localized resource text stored under the UnknownDevice enum
            // name instead of a catalogue number.
            if (deviceId == DeviceType.UnknownDevice || deviceId == DeviceType.HmiDevice)
            {
                return CommRes.ResourceManager.GetString(UnknownDeviceEnum.UnknownDevice.ToString());
            }

            var model = GetRelayDefinition(deviceId, connection);
            if (model != null)
            {
                return model.CatalogNum;
            }

            // Unlike GetRelayDefinition, this scans every connection entry whose Value matches.
            // For example, a connection with integer value 2 only matches entries whose Value is
            // "2". It returns the catalogue number of the first device listed with the id under
            // any relay definition.
            foreach (var conInfo in AvailableRelays.Connection)
            {
                if (!conInfo.Value.Equals(((int)connection).ToString()))
                {
                    continue;
                }

                foreach (var relayInfo in conInfo.RelayDefinitions)
                {
                    if (relayInfo.Devices == null || relayInfo.Devices.Count <= 0)
                    {
                        continue;
                    }

                    foreach (var device in relayInfo.Devices)
                    {
                        if (device.DeviceID.Equals(((int)deviceId).ToString()))
                        {
                            return device.CatalogNum;
                        }
                    }
                }
            }

            // Reached when the id is neither a relay nor a device listed under this connection.
            return string.Empty;
        }

        /// <summary>
        /// Only the first connection entry matching the value is used: if that entry lacks the
        /// relay, the result is null even when a later matching entry has it.
        /// </summary>
        public static RelayDefinition GetRelayDefinition(DeviceType relayId, ConnectionAttr connection)
        {
            // Null when no connection entry matches or the matching connection lacks the relay id.
            return (from conInfo in AvailableRelays.Connection
                    where conInfo.Value.Equals(((int)connection).ToString())
                    select conInfo.RelayDefinitions
                    into relays
                    select relays.FirstOrDefault(f => f.DeviceID.Equals(((int)relayId).ToString())))
                .FirstOrDefault();
        }

        /// <summary>
        /// A relay id is valid for a connection exactly when GetRelayDefinition finds a definition
        /// for it.
        /// </summary>
        public static bool VerifyRelayId(DeviceType relayId, ConnectionAttr connection)
        {
            return GetRelayDefinition(relayId, connection) != null;
        }

        /// <summary>
        /// Determines whether the specified device can be added to the specified relay.
        /// </summary>
        /// <param name="relayId">The relay id.</param>
        /// <param name="deviceId">The device id.</param>
        /// <param name="connection">The connection.</param>
        /// <returns>
        ///   <c>true</c> if the device can be added to the relay; otherwise, <c>false</c>.
        /// </returns>
        public static bool CanAddDeviceToRelay(DeviceType relayId, DeviceType deviceId, ConnectionAttr connection)
        {
            var model = GetRelayDefinition(relayId, connection);
            if (model == null)
            {
                return false;
            }

            // A defined relay with no listed devices accepts nothing, not even NONE.
            if (model.Devices == null || model.Devices.Count == 0)
            {
                return false;
            }

            // NONE is allowed only on relays that accept some device, since the earlier checks
            // return false otherwise.
            if (deviceId == DeviceType.NONE)
            {
                return true;
            }

            // Membership is tested on the string ids, so the enum's integer value must match the
            // catalogue text exactly.
            return model.Devices.Select(d => d.DeviceID).Contains(((int)deviceId).ToString());
        }
        #endregion
    }
}
