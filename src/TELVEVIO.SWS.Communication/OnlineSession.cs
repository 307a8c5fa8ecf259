using System;
using System.Threading;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
using TELVEVIO.SWS.Device.Core.Interface.Commucation;
using TELVEVIO.SWS.Device.Core.Utilities;
using TELVEVIO.SWS.Device.DataManager.Simulator;

namespace TELVEVIO.SWS.Communication
{
    /// <summary>
    /// Session with the device. The driver that reaches a relay over the network is not on
    /// these machines, so the device is a device file read with DeviceConfigXmlPersist: the target
    /// path, else the simulator's session file. LinxEdition and the CIP path are kept for that
    /// driver.
    /// </summary>
    public class OnlineSession : IOnlineSession
    {
        #region Members

        private const string ConfigurationKey = "00040065";
        private readonly IDeviceData deviceData_;
        /// <summary>
        /// Serializes the polls with starting and going offline.
        /// </summary>
        private readonly object pollLock_ = new object();
        private Timer pollTimer_;
        private bool configurationTaskRunning_;
        private string targetPath_;

        #endregion

        public OnlineSession(IDeviceData deviceData)
        {
            deviceData_ = deviceData;
            RPIValue = 1000;
        }

        #region Events

        public event EventHandler<DiagnosticDataChangedEventArgs> DiagnosticDataChanged;

        /// <summary>
        /// Raised with OnlineChangeEventArgs on connecting and disconnecting.
        /// </summary>
        public event EventHandler<EventArgs> IsOnlineChanged;

        public event EventHandler<OnlineOfflineActionTriggeredEventArgs> OnlineOfflineActionTriggered;

        #endregion

        #region Properties

        public bool IsConnected { get; private set; }

        public bool IsOnline { get; private set; }

        public int RPIValue { get; set; }

        public LinxType LinxEdition { get; set; }

        public uint CipPathType { get; private set; }

        public int DriverId { get; private set; }

        public ushort CipPathControl { get; private set; }

        public uint CipPathLength { get; private set; }

        public byte[] CipPath { get; private set; }

        private string DevicePath
        {
            get { return string.IsNullOrEmpty(targetPath_) ? DeviceSimulator.SessionFilePath : targetPath_; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the configuration from the device into the device data's configuration; a
        /// path given here becomes the target path.
        /// </summary>
        public bool Upload(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                targetPath_ = path;
            }

            return UploadCIPObject(deviceData_.DeviceConfiguration.GetConfigObject(ConfigurationKey));
        }

        public bool Discover(string path)
        {
            return Upload(path);
        }

        /// <summary>
        /// Connects when the device's configuration can be read.
        /// </summary>
        public bool GoOnline()
        {
            if (!UploadCIPObject(deviceData_.CreateConfigObject(ConfigurationKey)))
            {
                return false;
            }

            IsConnected = true;
            IsOnline = true;
            OnIsOnlineChanged();
            OnOnlineOfflineActionTriggered(OnlineOfflineAction.Go_Online);
            return true;
        }

        /// <summary>
        /// Polls every RPIValue ms, beginning with the configuration task.
        /// </summary>
        public void StartDiagnostics()
        {
            lock (pollLock_)
            {
                configurationTaskRunning_ = true;
                if (pollTimer_ == null)
                {
                    pollTimer_ = new Timer(Poll, null, 0, Timeout.Infinite);
                }
            }
        }

        public void StopConfigurationTask()
        {
            lock (pollLock_)
            {
                configurationTaskRunning_ = false;
            }
        }

        /// <summary>
        /// Stops polling, disconnects and raises Go_Offline.
        /// </summary>
        public void GoOffline()
        {
            bool wasConnected;
            lock (pollLock_)
            {
                if (pollTimer_ != null)
                {
                    pollTimer_.Dispose();
                    pollTimer_ = null;
                }

                configurationTaskRunning_ = false;
                wasConnected = IsConnected;
                IsConnected = false;
                IsOnline = false;
            }

            OnOnlineOfflineActionTriggered(OnlineOfflineAction.Go_Offline);
            if (wasConnected)
            {
                OnIsOnlineChanged();
            }
        }

        /// <summary>
        /// Fills the object with the values of the same object on the device; false, logged, when
        /// it cannot be read.
        /// </summary>
        public bool UploadCIPObject(IConfigObject configObject)
        {
            try
            {
                IConfigObject deviceObject = deviceData_.CreateConfigObject(configObject.Key);
                new DeviceConfigXmlPersist(DevicePath).ReadConfigObjects(deviceObject);
                deviceObject.CopyTo(configObject);
                return true;
            }
            catch (Exception ex)
            {
                deviceData_.Log(LogType.Error, ObjectEx.ToString(this, "UploadCIPObject"), "{0}: {1}", DevicePath, ex.Message);
                return false;
            }
        }

        public void SetTargetPath(string path)
        {
            targetPath_ = path;
        }

        public void SetTargetCipPath(uint atype, int driverId, ushort wControl, uint dwLength, byte[] baPath)
        {
            CipPathType = atype;
            DriverId = driverId;
            CipPathControl = wControl;
            CipPathLength = dwLength;
            CipPath = baPath;
        }

        #endregion

        #region Private

        private void Poll(object state)
        {
            lock (pollLock_)
            {
                if (!IsOnline)
                {
                    return;
                }

                if (configurationTaskRunning_)
                {
                    ReadAndRaise(deviceData_.DeviceConfiguration.GetConfigObject(ConfigurationKey));
                }

                ReadAndRaise(deviceData_.CreateConfigObject(deviceData_.ActiveInputObjectKey));
                pollTimer_.Change(RPIValue, Timeout.Infinite);
            }
        }

        private void ReadAndRaise(IConfigObject configObject)
        {
            if (UploadCIPObject(configObject) && DiagnosticDataChanged != null)
            {
                DiagnosticDataChanged(this, new DiagnosticDataChangedEventArgs(configObject));
            }
        }

        private void OnIsOnlineChanged()
        {
            if (IsOnlineChanged != null)
            {
                IsOnlineChanged(this, new OnlineChangeEventArgs());
            }
        }

        private void OnOnlineOfflineActionTriggered(OnlineOfflineAction action)
        {
            if (OnlineOfflineActionTriggered != null)
            {
                OnlineOfflineActionTriggered(this, new OnlineOfflineActionTriggeredEventArgs(action));
            }
        }

        #endregion
    }
}
