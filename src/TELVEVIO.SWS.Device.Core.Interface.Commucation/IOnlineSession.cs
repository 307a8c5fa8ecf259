using System;
using TELVEVIO.SWS.Communication;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.Device.Core.Interface.Commucation
{
    /// <summary>
    /// The connection to the device: upload, discover, online diagnostics and going offline.
    /// </summary>
    public interface IOnlineSession
    {
        event EventHandler<DiagnosticDataChangedEventArgs> DiagnosticDataChanged;

        event EventHandler<EventArgs> IsOnlineChanged;

        event EventHandler<OnlineOfflineActionTriggeredEventArgs> OnlineOfflineActionTriggered;

        bool IsConnected { get; }

        bool IsOnline { get; }

        /// <summary>
        /// Poll period of the diagnostics in milliseconds.
        /// </summary>
        int RPIValue { get; set; }

        LinxType LinxEdition { get; set; }

        bool Upload(string path);

        bool Discover(string path);

        bool GoOnline();

        void StartDiagnostics();

        void StopConfigurationTask();

        void GoOffline();

        bool UploadCIPObject(IConfigObject configObject);

        void SetTargetPath(string path);

        void SetTargetCipPath(uint atype, int driverId, ushort wControl, uint dwLength, byte[] baPath);
    }
}
