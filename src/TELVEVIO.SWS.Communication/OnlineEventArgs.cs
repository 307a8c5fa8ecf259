using System;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.Communication
{
    /// <summary>
    /// What the session did on going online or offline.
    /// </summary>
    public enum OnlineOfflineAction
    {
        Go_Online,
        Go_Offline
    }

    public class OnlineOfflineActionTriggeredEventArgs : EventArgs
    {
        public OnlineOfflineActionTriggeredEventArgs(OnlineOfflineAction action)
        {
            Action = action;
        }

        public OnlineOfflineAction Action { get; private set; }
    }

    /// <summary>
    /// An object freshly read from the device.
    /// </summary>
    public class DiagnosticDataChangedEventArgs : EventArgs
    {
        public DiagnosticDataChangedEventArgs(IConfigObject diagnosticConfigObject)
        {
            DiagnosticConfigObject = diagnosticConfigObject;
        }

        public IConfigObject DiagnosticConfigObject { get; private set; }
    }

    /// <summary>
    /// Raised on connecting and disconnecting.
    /// </summary>
    public class OnlineChangeEventArgs : EventArgs
    {
    }
}
