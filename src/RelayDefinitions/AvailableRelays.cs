/*
 * XML serialization model for a relay catalog: the AvailableRelays root holds Connection elements
 * keyed by a Value attribute, each Connection holds Relay elements read into RelayDefinition, and
 * each of those holds Device elements. Every scalar is mapped as a string attribute, so values
 * such as Enabled or DeviceID come back as raw text and any parsing is left to the caller.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TELVEVIO.SWS.Device.DataManager.RelayDefinitions
{
	[XmlRoot("AvailableRelays")]
	[XmlType("AvailableRelays")]
	public class AvailableRelays
	{
		/// <summary>
		/// With no name given and no wrapper, each list item is written as a repeated
		/// &lt;Connection&gt; element directly under the root.
		/// </summary>
		[XmlElement]
		public List<Connection> Connection { get; set; }
	}

	public class Connection
	{
		[XmlAttribute("Value")]
		public string Value { get; set; }

		[XmlElement("Relay")]
		public List<RelayDefinition> RelayDefinitions { get; set; }
	}

	/// <summary>
	/// Same shape as Connection, keyed by a Value attribute, but nothing refers to it.
	/// </summary>
	public class MajorRev
	{
		[XmlAttribute("Value")]
		public string Value { get; set; }

		[XmlElement("Relay")]
		public List<RelayDefinition> RelayDefinitions { get; set; }
	}

	public class RelayDefinition
	{
		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("CatalogNum")]
		public string CatalogNum { get; set; }

		[XmlAttribute("Prefix")]
		public string Prefix { get; set; }

		[XmlAttribute("DataType")]
		public string DataType { get; set; }

		[XmlAttribute("DeviceID")]
		public string DeviceID { get; set; }

		[XmlAttribute("Enabled")]
		public string Enabled { get; set; }

		[XmlElement("Device")]
		public List<Device> Devices { get; set; }
	}

	public class Device
	{
		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("CatalogNum")]
		public string CatalogNum { get; set; }

		[XmlAttribute("DeviceID")]
		public string DeviceID { get; set; }

		[XmlAttribute("Enabled")]
		public string Enabled { get; set; }
	}
}
