/*
 * Stores device configuration objects in an XML session file shaped as
 * Sessions/Device/ConfigurationObjects and reads them back into objects. The Document property
 * loads the file, or builds an empty skeleton when no file exists, and caches the result; every
 * lookup and write goes through that cached tree. WriteAllConfigObjects appends one CIPObject or
 * CIPFile element per object and then saves once. ReadConfigObjects finds the single element
 * matching an object's ClassCode and InstanceId and pushes its revisions and hex-encoded byte
 * buffers back into that object.
 */
namespace TELVEVIO.SWS.Device.DataManager.Simulator
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TELVEVIO.SWS.Device.Core.Interface;
	using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
	using TELVEVIO.SWS.Device.Core.Utilities;
	using System.Xml.Linq;

	public class DeviceConfigXmlPersist
	{
		private const string SessionsElement             = "Sessions";
		private const string DeviceElement               = "Device";
		private const string ConfigurationObjectsElement = "ConfigurationObjects";
		private const string ClassCodeAttribute          = "ClassCode";
		private const string InstanceIdAttribute         = "InstanceId";
		private const string MajorRevisionAttribute      = "MajorRev";
		private const string MinorRevisionAttribute      = "MinorRev";
		private const string CIPObjectElement            = "CIPObject";
		private const string CIPFileElement              = "CIPFile";
		private const string DataBufferElement           = "DataBuffer";
		private const string ClassAttributesElement      = "ClassAttributes";
		private const string InstanceAttributesElement   = "InstanceAttributes";
		private const string FieldsElement               = "Fields";
		private const string IDAttribute                 = "ID";
		private const string DefaultChildElementName     = "Item";
		private const string IndexAttribute              = "Index";
		/// <summary>
		/// Null until Document is first read; after that it is never reloaded, so later changes to
		/// the file on disk are not seen by this instance.
		/// </summary>
		private XDocument    document_;

		public DeviceConfigXmlPersist(string fileName)
		{
			this.PersistFileInfo = new FileInfo(fileName);
		}

		/// <summary>
		/// With delExists set, any existing file is removed so the document starts from the empty
		/// skeleton instead of appending to old content.
		/// </summary>
		public DeviceConfigXmlPersist(string fileName, bool delExists) : this(fileName)
		{
			if (delExists && this.PersistFileInfo.Exists)
			{
				this.PersistFileInfo.Delete();
				// FileInfo caches file state, so a fresh instance is made so that Exists reflects
				// the deletion when Document checks it.
				this.PersistFileInfo = new FileInfo(this.PersistFileInfo.FullName);
			}
		}

		private XDocument Document
		{
			get
			{
				if (document_ != null) return document_;
				if (this.PersistFileInfo.Exists)
				{
					// A loaded file must already have the Sessions/Device/ConfigurationObjects
					// layout, or the root-element properties below return null.
					document_ = XDocument.Load(this.PersistFileInfo.FullName);
				}
				else
				{
					// The skeleton exists only in memory until SaveDocument writes it.
					document_ = new XDocument();

					// Create an empty xml document
					XElement sessions = new XElement(SessionsElement,
						 new XElement(DeviceElement,
						 new XElement(ConfigurationObjectsElement)));

					document_.Add(sessions);
				}
				return document_;
			}
		}

		private FileInfo PersistFileInfo { get; set; }

		/// <summary>
		/// Returns null when the document root is not &lt;Sessions&gt;, because XDocument.Element
		/// only looks at the root element.
		/// </summary>
		private XElement DeviceRootElement
		{
			get
			{
				// <Sessions>
				XElement sessions = this.Document.Element(SessionsElement);
				if (sessions != null)
				{
					// <Device>
					return sessions.Element(DeviceElement);
				}
				return null;
			}
		}

		private XElement ConfigurationObjectsRootElement
		{
			get
			{
				if (DeviceRootElement == null) return null;
				return DeviceRootElement.Element(ConfigurationObjectsElement);
			}
		}

		public void WriteAllConfigObjects(IDeviceConfiguration deviceConfiguration)
		{
			XElement rootElement = this.ConfigurationObjectsRootElement;
			// Objects are appended in enumeration order; an item that is not an IConfigObject
			// throws before SaveDocument runs, so nothing reaches disk, but elements added before
			// it stay in the cached document.
			IEnumerator enumerator = deviceConfiguration.GetEnumerator();
			while (enumerator.MoveNext())
			{
				IConfigObject current = enumerator.Current as IConfigObject;
				if (current != null)
				{
					AddConfigObjectElement(rootElement, current);
				}
				else
				{
					throw new InvalidDataException("the variable configObject is null");
				}
			}
			SaveDocument();
		}

		/// <summary>
		/// Returns true or throws; it never returns false.
		/// </summary>
		public bool ReadConfigObjects(IConfigObject configObject)
		{
			if (ConfigurationObjectsRootElement == null)
			{
				throw new InvalidDataException(string.Format("The root element "
					 + "'{0}' is not found.", ConfigurationObjectsElement));
			}

			// <CIPObject>
			// <CIPFile>
			XElement configurationObjectElement = GetElementById(configObject.ClassCode, configObject.InstanceId);

			if (configurationObjectElement != null)
			{
				ParseConfigObject(configurationObjectElement, configObject);
			}
			else
			{
				throw new InvalidDataException(string.Format("Configuraion " +
					 "object [ClassCode={0}, InstanceId={1}] cannot be found " +
					 "in the session file.", configObject.ClassCode,
					 configObject.InstanceId));
			}
			return true;
		}

		/// <summary>
		/// Missing MajorRev or MinorRev attributes make .Value throw a NullReferenceException
		/// before any part of the object is changed.
		/// </summary>
		private static void ParseConfigObject(XElement cipElement,
			 IConfigObject configObject)
		{
			ushort majorRev = ConvertUtil.StringToUshort(
				 cipElement.Attribute(MajorRevisionAttribute).Value);
			ushort minorRev = ConvertUtil.StringToUshort(
				 cipElement.Attribute(MinorRevisionAttribute).Value);
			configObject.MajorRev = majorRev;
			configObject.MinorRev = minorRev;

			// ICIPFile is tested first, so an object implementing both interfaces is read as a
			// file.
			if (configObject is ICIPFile)
			{
				ICIPFile cipFile = (ICIPFile)configObject;
				ParseCipFile(cipElement, cipFile);
			}
			else
			{
				ICIPObject cipObject = configObject as ICIPObject;
				ParseCipObject(cipElement, cipObject);
			}

		}

		/// <summary>
		/// Only direct children of each container are read, and only their ID and DataBuffer
		/// attributes; element names and nested children written for composite types are ignored
		/// here. The ID picks the attribute whose buffer is replaced.
		/// </summary>
		private static void ParseCipObject(XContainer cipElement, ICIPObject cipObject)
		{
			// <ClassAttributes>
			XElement classAttributesElement =
				 cipElement.Element(ClassAttributesElement);
			if (classAttributesElement != null)
			{
				foreach (XElement cipIdentifiableElement in classAttributesElement.Elements())
				{
					int id;
					ConvertUtil.StringToNumber(
						 cipIdentifiableElement.Attribute(IDAttribute).Value, out id);
					byte[] buffer = ConvertUtil.ConvertStringToBytes(
						 cipIdentifiableElement.Attribute(DataBufferElement).Value);
					((ICIPElement)cipObject.GetClassAttribute(id)).SetBuffer(buffer);
				}
			}

			// <InstanceAttributes>
			XElement instAttributesElement =
				 cipElement.Element(InstanceAttributesElement);
			if (instAttributesElement != null)
			{
				foreach (XElement cipIdentifiableElement in instAttributesElement.Elements())
				{
					int id;
					ConvertUtil.StringToNumber(
						 cipIdentifiableElement.Attribute(IDAttribute).Value, out id);
					byte[] buffer = ConvertUtil.ConvertStringToBytes(
						 cipIdentifiableElement.Attribute(DataBufferElement).Value);
					((ICIPElement)cipObject.GetInstanceAttribute(id)).SetBuffer(buffer);
				}
			}
		}

		/// <summary>
		/// Only the DataBuffer element is used; the Fields subtree written alongside it is not read
		/// back, since the whole packet restores the file.
		/// </summary>
		private static void ParseCipFile(XContainer cipElement, ICIPFile cipFile)
		{
			// <DataBuffer>
			XElement dataBufferElement =
				 cipElement.Element(DataBufferElement);
			if (dataBufferElement == null)
			{
				throw new Exception("Failed to find DataBuffer element");
			}

			// Assign this member in order to update the file configuration.
			byte[] packet = ConvertUtil.ConvertStringToBytes(dataBufferElement.Value);
			cipFile.FromPacket(packet);
		}

		/// <summary>
		/// Each child of ConfigurationObjects must carry ClassCode and InstanceId attributes,
		/// because both are parsed for every element in the filter. It returns null for no match,
		/// the element for one match, and throws for two or more, e.g. two elements both with
		/// ClassCode 0x4 and InstanceId 0x65.
		/// </summary>
		private XElement GetElementById(ushort classCode, ushort instanceId)
		{
			XElement configurationObjectsElement = ConfigurationObjectsRootElement;
			if (configurationObjectsElement == null) return null;

			XElement[] retList = configurationObjectsElement.Elements().Where(el =>
					classCode == ConvertUtil.StringToUshort(el.Attribute(ClassCodeAttribute).Value) &&
					instanceId == ConvertUtil.StringToUshort(el.Attribute(InstanceIdAttribute).Value)).ToArray();

			int count = retList.Length;
			if (count == 1)
			{
				return retList.First();
			}
			else if (count > 1)
			{
				throw new Exception(string.Format("There are more than one ConfigObject element with the " +
					 "ClassCode {0} and InstanceId {1}", classCode, instanceId));
			}

			return null;
		}

		/// <summary>
		/// It throws when an element with the same ClassCode and InstanceId already exists, which
		/// keeps pairs unique as GetElementById requires.
		/// </summary>
		private void AddConfigObjectElement(XContainer rootElement,
			 IConfigObject configObj)
		{
			XElement element = GetElementById(configObj.ClassCode, configObj.InstanceId);
			if (element != null)
			{
				throw new InvalidDataException(string.Format("Configuration object " +
					 "[ClassCode={0}, InstanceId={1}] cannot be found in the session file.",
					 configObj.ClassCode, configObj.InstanceId));
			}

			bool isCipFile = configObj is ICIPFile;
			element = isCipFile ? new XElement(CIPFileElement) : new XElement(CIPObjectElement);

			rootElement.Add(element);
			// Written through ConvertNumberToHexString with a "0x" prefix and read back with
			// StringToUshort, so those two conversions must agree.
			element.SetAttributeValue(ClassCodeAttribute,
				 ConvertUtil.ConvertNumberToHexString(configObj.ClassCode, "0x"));
			element.SetAttributeValue(InstanceIdAttribute,
				 ConvertUtil.ConvertNumberToHexString(configObj.InstanceId, "0x"));
			// Revisions are written as plain decimal text, as XAttribute formats a ushort.
			element.SetAttributeValue(MajorRevisionAttribute, configObj.MajorRev);
			element.SetAttributeValue(MinorRevisionAttribute, configObj.MinorRev);

			if (isCipFile)
			{
				AddCipFileElement(element, configObj as ICIPFile);
			}
			else
			{
				// An object that is neither a file nor an ICIPObject keeps only its four header
				// attributes and has no child elements.
				ICIPObject cipObj = configObj as ICIPObject;
				if (cipObj != null)
				{
					AddCipObjectElement(element, cipObj);
				}
			}
		}

		private void AddCipFileElement(XElement element, ICIPFile cipFile)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}
			if (cipFile == null)
			{
				throw new ArgumentNullException("cipFile");
			}

			var fieldsElement = new XElement(FieldsElement);
			element.Add(fieldsElement);
			this.AddCipIdentifiableElements(fieldsElement, cipFile.FieldsList);

			// Here DataBuffer is a child element holding the ToPacket bytes in hex, while
			// attributes store DataBuffer as an XML attribute; each reader expects its own form.
			string dataBuffer = ConvertUtil.ConvertBytesToHexString(cipFile.ToPacket(), true);
			element.SetElementValue(DataBufferElement, dataBuffer);
		}

		/// <summary>
		/// Both containers are always created, even for empty lists.
		/// </summary>
		private void AddCipObjectElement(XContainer rootElement, ICIPObject obj)
		{
			if (rootElement == null)
			{
				throw new ArgumentNullException("rootElement");
			}
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}

			var classAttributesElement = new XElement(ClassAttributesElement);
			rootElement.Add(classAttributesElement);
			this.AddCipIdentifiableElements(classAttributesElement,
				 obj.ClassAttributesList);

			var instAttributesElement = new XElement(InstanceAttributesElement);
			rootElement.Add(instAttributesElement);
			this.AddCipIdentifiableElements(instAttributesElement,
				 obj.InstanceAttributesList);
		}

		private void AddCipIdentifiableElements(XContainer parentElement,
			 IEnumerable<ICIPIdentifiable> list)
		{
			// Add the child elements
			foreach (ICIPIdentifiable item in list)
			{
				// Index 0 keeps the top-level element free of an Index attribute.
				this.AddChildElement(parentElement, item.Name, 0, item.DataType);
				// The element just added is the last child with that name, also when two items share
				// a Name.
				XElement itemElement = parentElement.Elements(item.Name).LastOrDefault();
				if (itemElement != null)
				{
					// The ID attribute is the key ParseCipObject later uses to find the attribute.
					itemElement.SetAttributeValue(IDAttribute, item.Id);

					// Set the buffer element
					string buffer = ConvertUtil.ConvertBytesToHexString(item.GetBuffer(), true);
					itemElement.SetAttributeValue(DataBufferElement, buffer);
				}
			}
		}

		/// <summary>
		/// Builds an element tree that mirrors the data type: a composite type becomes an element
		/// with one child per member, added recursively and numbered by Index from 1, and a scalar
		/// becomes an element whose text is its Value. A null name becomes "Item", e.g. a
		/// two-member composite with unnamed members gives &lt;X&gt;&lt;Item Index="1"/&gt;&lt;Item
		/// Index="2"/&gt;&lt;/X&gt;.
		/// </summary>
		private void AddChildElement(XContainer parentElement, string name, int index, ICIPDataType dataType)
		{
			string elementName = name ?? DefaultChildElementName;
			if (dataType is ICIPCompositeDataType)
			{
				parentElement.Add(new XElement(elementName));
				ICIPCompositeDataType compositeType = dataType as ICIPCompositeDataType;
				for (uint i = 0; i < compositeType.ElementsCount; i++)
				{
					ICIPDataType childType = compositeType.GetElement(i);
					// Last() picks the element just added, even if earlier siblings share its
					// name.
					this.AddChildElement(parentElement.Elements(elementName).Last(), childType.Name, (int)i + 1, childType);
				}
			}
			else
			{
				parentElement.Add(new XElement(elementName));
				parentElement.Elements(elementName).Last().Value = dataType.Value;
			}
			if (index > 0)
			{
				parentElement.Elements(elementName).Last().SetAttributeValue(IndexAttribute, index);
			}
		}

		/// <summary>
		/// Any save failure is rethrown as a plain Exception with the original as its inner
		/// exception.
		/// </summary>
		private void SaveDocument()
		{
			try
			{
				this.Document.Save(PersistFileInfo.FullName);
			}
			catch (Exception e)
			{
				throw new Exception(string.Format("Error occurred while saving "
					 + "the session file: {0}", e.Message), e);
			}
		}
	}
}
