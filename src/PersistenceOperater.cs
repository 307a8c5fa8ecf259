/*
 * Converts relay and guard link assignments to and from a rootless XML fragment, and loads that
 * fragment into a configuration object. WriteData emits Slot_N_Device_ID elements for relays and
 * GuardLink_M elements that hold comma lists of device ids, then strips the wrapping root element.
 * ReadSavedData wraps the text in a root again, stages the values in a fresh configuration object
 * and copies them to the caller's object. Both directions use Helper's DeviceId array layout, so
 * the GuardLink numbers written here must match what Helper.CalculateFullNameIndex expects on
 * reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Linq;
using TELVEVIO.SWS.Device.Core;
using TELVEVIO.SWS.Device.Core.Base;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
using TELVEVIO.SWS.Device.Core.Interface;
using System.Windows;
using TELVEVIO.SWS.Device.Core.Utilities;
using System.Xml;
using System.Text.RegularExpressions;
using TELVEVIO.SWS.CIPFactory;

namespace TELVEVIO.SWS.Device.DataManager
{
    public class PersistenceOperater
    {
        private const string RootNodeName = "root";
        private const string RootElementStart = "<root>";
        private const string RootElementEnd = "</root>";

        internal static void ReadSavedData(string content, IConfigObject configObject, Series revision)
        {
            var xElement = XElement.Parse(ConvertToXml(content));

            // Values are staged in a new object of the same key and revision, then handed to the
            // target in a single FromPacket call.
            var tempConfigObject = new ConfigObjectFactory().CreateConfigObject(configObject.Key, revision);
            ReadRelayData(xElement, tempConfigObject);

            ReadGuardLink(xElement, tempConfigObject);

            configObject.FromPacket(tempConfigObject.ToPacket());

            ((ICleanable)tempConfigObject).Cleanup();
        }

        /// <summary>
        /// Returns an empty string when there are no relays. If none qualify and no guard links are
        /// written, the root serializes as self-closing, neither strip below matches, and that text
        /// is returned as it is.
        /// </summary>
        internal static string WriteData(Dictionary<int, Relay> relays)
        {
            if (relays == null || relays.Count == 0)
            {
                return string.Empty;
            }

            // Relays that are NONE or flagged IsAddedFromMachine get no Slot element, but their
            // guard links are still written by WriteGuardLinkDevices.
            var xe = new XElement(RootNodeName, relays.Where(s => !s.Value.RelayId.Equals(DeviceType.NONE) && !s.Value.IsAddedFromMachine).Select(s => new XElement("Slot_" + s.Key + "_Device_ID", (int)(s.Value.RelayId))), WriteGuardLinkDevices(relays));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xe.ToString());
            var content = doc.InnerXml;
            if (content.StartsWith(RootElementStart))
            {
                content = content.Remove(0, RootElementStart.Length);
            }

            if (content.EndsWith(RootElementEnd))
            {
                content = content.Remove(content.Length - RootElementEnd.Length, RootElementEnd.Length);
            }

            return content;
        }

        /// <summary>
        /// The saved fragment can have several top-level elements, so it needs a root before it can
        /// be parsed. With no resolver set, external references are not fetched.
        /// </summary>
        private static string ConvertToXml(string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(RootElementStart + content + RootElementEnd);
            return doc.InnerXml;
        }

        private static void ReadRelayData(XContainer xElement, IConfigObject configObject)
        {
            var slots = xElement.Elements().Where(x => x.Name.LocalName.Contains("Slot_"));
            foreach (var ele in slots)
            {
                int slotNum;
                // Splitting on runs of non-digits and dropping empties leaves the numbers in the
                // name. For example, "Slot_3_Device_ID" yields "3", so the value goes to array
                // element 2.
                var numArr = Regex.Split(ele.Name.LocalName, @"\D+").Where(s => !string.IsNullOrEmpty(s)).ToArray();
                ConvertUtil.StringToNumber(numArr[0], out slotNum);
                configObject.SetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", slotNum - 1), ele.Value);
            }
        }

        private static void ReadGuardLink(XContainer xElement, IConfigObject configObject)
        {
            var glSlots = xElement.Elements().Where(x => x.Name.LocalName.Contains("GuardLink_"));
            foreach (var ele in glSlots)
            {
                int glIndex;
                // The number in "GuardLink_5" is the global one-based guard link number that
                // WriteGuardLinkDevices produced.
                ConvertUtil.StringToNumber(Regex.Split(ele.Name.LocalName, @"\D+").Where(s => !string.IsNullOrEmpty(s)).ToArray()[0], out glIndex);
                // Each position in the comma list is a device slot; empty positions are written as
                // NONE.
                var glDevices = ele.Value.Split(new char[] { ',' });
                for (int i = 0; i < glDevices.Length; i++)
                {
                    var device = glDevices[i];
                    if (string.IsNullOrWhiteSpace(device))
                    {
                        device = ((int)DeviceType.NONE).ToString();
                    }

                    // glIndex is one-based here, as written by WriteGuardLinkDevices.
                    configObject.SetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", Helper.CalculateFullNameIndex(glIndex, i + 1)), device);
                }
            }
        }

        private static List<XElement> WriteGuardLinkDevices(Dictionary<int, Relay> relays)
        {
            List<XElement> guardLinkElements = new List<XElement>();

            foreach (var relay in relays.Where(r => !r.Value.RelayId.Equals(DeviceType.NONE)))
            {
                if (relay.Value.GuardLinks == null || relay.Value.GuardLinks.Count == 0)
                {
                    continue;
                }

                foreach (var glDevice in relay.Value.GuardLinks)
                {
                    if (glDevice.Value == null || glDevice.Value.Count == 0)
                    {
                        continue;
                    }

                    var devices = string.Empty;
                    var glInfo = glDevice.Value;
                    for (int i = 0; i < 32; i++)
                    {
                        // Only device keys 1 to 32 are written; missing keys leave an empty
                        // position, so ids 5 and 7 at keys 1 and 3 become "5,,7" after trimming.
                        devices += glInfo.ContainsKey(i + 1) ? ((int)glInfo[i + 1].DeviceId).ToString() : string.Empty;
                        devices += ",";
                    }

                    // Trailing empty positions are dropped, so on reading, slots past the last
                    // device are not set at all.
                    devices = devices.TrimEnd(new char[] { ',' });

                    // Numbers run two per relay from a zero-based key: relay 2 with key 1 gives
                    // GuardLink_4.
                    guardLinkElements.Add(new XElement("GuardLink_" + ((relay.Key - 1) * 2 + glDevice.Key + 1), devices));
                }
            }

            return guardLinkElements;
        }
    }
}
