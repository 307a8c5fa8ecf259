namespace TELVEVIO.SWS.Device.DataManager.Simulator
{
	using System;
	using System.IO;
	using TELVEVIO.SWS.Device.Core.Interface;
	using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
	using TELVEVIO.SWS.Device.Core.Utilities;
	using TELVEVIO.SWS.Device.Core.Enum;

	public class DeviceSimulator : IDeviceSimulator
	{
		/// <summary>
		/// Fixed name, so every simulator writes to and reads from the same single session file.
		/// </summary>
		private const string SimulatorFileName = "440R_DeviceSimulator.xml";

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceSimulator" />
		/// class.
		/// </summary>
		/// <param name="deviceData">The device data.</param>
		public DeviceSimulator(IDeviceData deviceData)
		{
			this.DeviceDataInstance = deviceData;
		}

		/// <summary>
		/// Gets the device data instance.
		/// </summary>
		/// <value>The device data instance.</value>
		private IDeviceData DeviceDataInstance { get;  set; }

		/// <summary>
		/// Gets the file path of device simulator session file.
		/// </summary>
		/// <value>The file path of device simulator session file</value>
		public static string SessionFilePath
		{
			get
			{
				// Resolves to "<My Documents>\Studio 5000\Projects\<SimulatorFileName>" for the
				// current user.
				return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Studio 5000\Projects"), SimulatorFileName);
			}
		}

		/// <summary>
		/// Uploads the Config object from simulator.
		/// </summary>
		/// <param name="configObject">the configuration object</param>
		/// <returns>true if the upload is successful; otherwise false.</returns>
		public bool UploadConfigObject(IConfigObject configObject)
		{
			if (configObject == null)
			{
				throw new ArgumentNullException("configObject");
			}

			try
			{
				// A missing file, a missing element, or a parse error all throw here and come back
				// as false after logging. A null result would also fail at CopyTo and be logged.
				IConfigObject configData = this.UploadConfigObject(configObject.Key);
				configData.CopyTo(configObject);
			}
			catch (Exception e)
			{
				DeviceDataInstance.Log(LogType.DblLogError, ObjectEx.ToString(this, "UploadConfigObject", 62), "Failed to upload the configure object {0} - {1},{2}",
					 configObject.Key, e.Message, e.StackTrace);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the configuration to device simulator session file.
		/// </summary>
		public void WriteToSimulator()
		{
			// The device data is first pushed into its CIP objects so the file reflects current
			// values.
			Helper.SaveToCipObject(this.DeviceDataInstance).CopyTo(this.DeviceDataInstance.DeviceConfiguration.GetConfigObject("00040065"));
			// An existing session file is deleted first, so this is a full replace; duplicate-key
			// checks then apply only within this one write.
			DeviceConfigXmlPersist deviceConfigXmlPersist = new 
				DeviceConfigXmlPersist(DeviceSimulator.SessionFilePath, true);
			deviceConfigXmlPersist.WriteAllConfigObjects(this.DeviceDataInstance.DeviceConfiguration);
		}

		/// <summary>
		/// Uploads the Configuration object from simulator by object Key.
		/// </summary>
		/// <param name="objectKey">object key</param>
		/// <returns>the configuration object</returns>
		private IConfigObject UploadConfigObject(string objectKey)
		{
			IConfigObject configObject = this.DeviceDataInstance.CreateConfigObject(objectKey);
			bool result = ReadFromSessionFile(configObject);
			if (result)
			{
				return configObject;
			}
			else
			{
				return null;
			}
		}

		private bool ReadFromSessionFile(IConfigObject configObject)
		{
			// A new instance per read, so each object lookup reloads the file from disk.
			DeviceConfigXmlPersist deviceConfigXmlPersist = new DeviceConfigXmlPersist(DeviceSimulator.SessionFilePath);
			return deviceConfigXmlPersist.ReadConfigObjects(configObject);
		}
	}
}
