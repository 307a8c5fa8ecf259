/*
 * Keeps the relay layout of one device in memory as Relays, a map from relay slots 1 to 6 to
 * relays whose guard links, stored under keys 0 and 1, hold device nodes 1 to 32. UpdateRelays
 * rebuilds that map from the configuration object keyed "00040065" in a DeviceConfiguration built
 * for the current Revision. Tree-view callers add, delete, move and query relays and nodes here,
 * and Save and ReloadData round-trip the layout as text. An online session, created on first use
 * and subscribed in the constructor, pushes diagnostic objects to a locked handler. That handler
 * adds hardware-only entries marked IsAddedFromMachine, sets warning and mismatch flags and raises
 * DiagnosticsDataChanged; going offline removes those entries and clears the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows;
using TELVEVIO.SWS.Communication;
using TELVEVIO.SWS.CommonDialog;
using TELVEVIO.SWS.Device.Core;
using TELVEVIO.SWS.Device.Core.Base;
using TELVEVIO.SWS.Device.Configurations;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Utilities;
using System.Diagnostics;
using TELVEVIO.SWS.Device.Core.Interface.Commucation;
using LogType = TELVEVIO.SWS.Device.Core.Enum.LogType;
using ConnectionAttr = TELVEVIO.SWS.Device.Core.Enum.ConnectionAttr;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
using TELVEVIO.SWS.Device.DataManager.Simulator;
using TELVEVIO.SWS.Device.DataManager.RelayDefinitions;
using TELVEVIO.SWS.CIPFactory;

namespace TELVEVIO.SWS.Device.DataManager
{
    /// <summary>
    /// Linx datat file interface
    /// </summary>
    public sealed class DeviceData : IDeviceData
    {
        #region Members
        
        /// <summary>
        /// Lock object for diagnostic data handling
        /// </summary>
        private object compareObject_ = new object();
        /// <summary>
        /// Online session
        /// </summary>
        private IOnlineSession session_;
        /// <summary>
        /// Revision
        /// </summary>
        private Series revision_;
        /// <summary>
        /// Pre-Configure Data Object
        /// </summary>
        private IConfigObject preConfigDataObject_;
        /// <summary>
        /// Status
        /// </summary>
        private Device.Core.Enum.Status status_;
        /// <summary>
        /// RPI Value
        /// </summary>
        private int rpiValue_;
        /// <summary>
        /// Connection attributes
        /// </summary>
        private ConnectionAttr connection_;

        /// <summary>
        /// DeviceSimulator
        /// </summary>
        private IDeviceSimulator simulator_;

        #endregion

        #region Events

        /// <summary>
        /// Diagnostic data event
        /// </summary>
        public event EventHandler<EventArgs> DiagnosticsDataChanged;

        /// <summary>
        /// Set Linx Edition
        /// </summary>
        /// <returns></returns>
        public bool SetLinxEdition(LinxType linxEdition)
        {
            // Returns true when the session accepted the edition and false when the setter threw.
            // The exception message is logged rather than rethrown, so callers learn of a failure
            // only through the return value.
            try
            {
                // Session is created on first use by its getter, so this works even before any
                // other session call has been made.
                Session.LinxEdition = linxEdition;
                Log(LogType.Info, ObjectEx.ToString(this, "SetLinxEdition"), "Session.SetLinxEdition.success");
                return true;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "SetLinxEdition"), ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Upload .pgx file form relay
        /// </summary>
        /// <returns>True - if success</returns>
        public bool Upload(string path="")
        {
            // On success the session is taken offline and Relays is replaced by a fresh map that
            // UpdateRelays reads from the configuration object keyed "00040065". DataChanged is
            // raised last, so listeners see the new map. A failed upload leaves Relays untouched.
            if (Session.Upload(path))
            {
                Log(LogType.Info, ObjectEx.ToString(this, "Upload"), "Session.Uploaded");
                // DisConnect does nothing when the session reports that it is not connected.
                DisConnect();
                // UpdateRelays logs and rethrows on failure, so an error here propagates out of
                // Upload with the session already offline.
                Relays = UpdateRelays();
                OnDeviceDataChanged(null);
                return true;
            }
            else
            {
                // Session.Upload itself is not wrapped in a try block, so an exception it throws
                // reaches the caller instead of producing this false return.
                Log(LogType.Info, ObjectEx.ToString(this, "Upload"), "Session.Upload.failed");
                return false;
            }
        }

        /// <summary>
        /// Discover .pgx file form relay
        /// </summary>
        /// <returns>True - if success</returns>
        public bool Discover(string path = "")
        {
            // Follows the same sequence as Upload: go offline, rebuild Relays from the
            // configuration object, then raise DataChanged. Relays is kept as it was when
            // discovery fails.
            if (Session.Discover(path))
            {
                Log(LogType.Info, ObjectEx.ToString(this, "Discover"), "Session.Discover");

                DisConnect();
                Relays = UpdateRelays();
                OnDeviceDataChanged(null);
                return true;
            }
            else
            {
                Log(LogType.Info, ObjectEx.ToString(this, "Discover"), "Session.Discover.failed");
                return false;
            }
        }
        /// <summary>
        /// Diagnostic device data
        /// </summary>
        public void Diagnostics(string path = "", params string[] configObjKeys)
        {
            try
            {
                // Diagnostics start only when GoOnline returns true; a false return changes
                // nothing here and logs nothing, while an exception is logged and swallowed.
                if (Session.GoOnline())
                {
                   
                    // The Status setter calls this method when Status becomes Online. Results
                    // reach this class through the session's DiagnosticDataChanged event, which
                    // OnlineSession_DiagnosticDataChanged handles.
                    Session.StartDiagnostics();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "Diagnostics"), ex.Message);
            }
        }

        /// <summary>
        /// Goes offline only when the session reports a connection, so a second call, or a call on
        /// a session that never connected, does nothing beyond the check.
        /// </summary>
        public void DisConnect()
        {
            if (Session.IsConnected)
            {
                Session.GoOffline();
            }
        }
        /// <summary>
        /// HandleOnlineOffline
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnlineSession_OnlineOfflineActionTriggered(object sender, OnlineOfflineActionTriggeredEventArgs e)
        {
            // This handler is subscribed in the constructor. Only the Go_Offline action is
            // handled; other actions are logged and otherwise ignored.
            Log(LogType.Info, ObjectEx.ToString(this, "OnlineSession_OnlineOfflineActionTriggered"), "OnlineSession_OnlineOfflineActionTriggered is called");
            // set delete or update data flag
            if (e.Action == OnlineOfflineAction.Go_Offline)
            {
                // DeleteMismatchedRelayAndDevice removes the relays and guard-link nodes that
                // diagnostics added from hardware, and reports through the ref flag whether it
                // removed anything. UpdateDataBasedOnOnlineOffline is raised only in that case.
                bool isDeleted = false;
                DeleteMismatchedRelayAndDevice(ref isDeleted);

                if (isDeleted)
                {
                    OnUpdateDataBasedOnOnlineOffline();
                }

                // The flags are cleared after the deletion, so the entries that survived it go
                // offline with no warning, mismatch or added-from-machine marks left on them.
                ClearWarning();

                // GoOfflineEvent is raised with null EventArgs, so subscribers must not read the
                // arguments.
                if (this.GoOfflineEvent != null)
                {
                    GoOfflineEvent(this, null);
                }
            }
        }

        /// <summary>
        /// OnlineSession_DiagnosticDataChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void OnlineSession_DiagnosticDataChanged(object sender, DiagnosticDataChangedEventArgs eventArgs)
        {
            // Handles the diagnostic configuration objects the session pushes. No work is done
            // when the session is not online or the object is null. The comparison runs under
            // compareObject_, so two notifications handled concurrently cannot interleave their
            // edits of Relays and the warning flags.
            Log(LogType.Info, ObjectEx.ToString(this, "OnlineSession_DiagnosticDataChanged"), "OnlineSession_DiagnosticDataChanged is called");
            try
            {
                if (Session == null || !Session.IsOnline) return;
                IConfigObject diagnosticConfigObject = eventArgs.DiagnosticConfigObject;
                if (diagnosticConfigObject == null)
                    return;

                // compareObject_ is taken only by this handler within this class.
                lock (compareObject_)
                {
                    // The object keyed "00040065" triggers the full comparison between the defined
                    // relays and those the hardware reports. The object keyed "00040068" only
                    // refreshes warnings from guard-link input data. A key equal to
                    // ActiveInputObjectKey is handled as well, after either branch.
                    if (diagnosticConfigObject.Key.Equals("00040065"))
                    {
                        // UpdateRelays builds a fresh relay map from the configuration object
                        // keyed "00040065" held in DeviceConfiguration. That map is compared with
                        // Relays below but is never stored.
                        Dictionary<int, Relay> diagnosticRelays = UpdateRelays();
                        Session.StopConfigurationTask();

                        bool deletedNotExpected = false;
                        // Hardware-only relays and nodes are added to Relays first, marked
                        // IsAddedFromMachine, so the mismatch loop below visits them as well. The
                        // flag is set when anything was added.
                        AddMismatchedRelayAndDevice(diagnosticRelays, ref deletedNotExpected);

                        // relayChanged tracks relay-level warning or mismatch changes and
                        // deviceChanged tracks node-level ones. Together with the addition flag,
                        // they decide whether listeners are notified.
                        bool relayChanged = false;
                        bool deviceChanged = false;

                        /* Relay ID mismatched should have higher priority than the GuardLink device Id. so do checking for Relay ID make warning flag to true first
                            if Relay ID checking make warning flag true, these devide ID mismatchecked have no make sense to check.
                        */
                        foreach (KeyValuePair<int, Relay> relay in Relays.Where(relay => !RelayMismatchCheck(diagnosticRelays, relay, ref relayChanged)))
                        {
                            // Where is evaluated lazily, so RelayMismatchCheck runs for one relay,
                            // then CompareDevices runs for it if it matched, before the next relay
                            // is checked. A mismatched relay is skipped here because
                            // RelayMismatchCheck returned true for it and flagged its devices when
                            // its warning was first raised.
                            CompareDevices(relay, diagnosticRelays, ref deviceChanged);
                        }

                        // Update Data
                        if (deletedNotExpected)
                            OnUpdateDataBasedOnOnlineOffline();

                        // Only refresh UI if the warning flag(or Relay Id), Device Id changed.
                        if (relayChanged || deviceChanged || deletedNotExpected)
                        {
                            // Within this branch DiagnosticsDataChanged is raised at most once,
                            // whichever of the three flags was set. When the addition flag was
                            // set, UpdateDataBasedOnOnlineOffline has already been raised before
                            // this point.
                            OnDiagnosticsDataChanged();
                        }
                    }
                    else if (diagnosticConfigObject.Key.Equals(@"00040068"))
                    {
                        // For this object only the warnings driven by guard-link fault inputs are
                        // updated; relay and device ids are not compared.
                        ChangeWarningFlagBaseOnInput();
                    }

                    // ActiveInputObjectKey is "00040064" when Connection is NONE and "00040068"
                    // otherwise. With any other connection, the "00040068" object therefore runs
                    // both ChangeWarningFlagBaseOnInput above and this block.
                    if (diagnosticConfigObject.Key.Equals(ActiveInputObjectKey))
                    {
                        // Listeners are notified before the incoming values reach the stored
                        // object. A handler that reads the stored object at this point still sees
                        // its earlier contents.
                        OnDiagnosticsDataChanged();
                        // refConfig is the object DeviceConfiguration holds for the same key,
                        // which is the one that IsGuardLinkActive and FetchGlInputData read.
                        IConfigObject refConfig = DeviceConfiguration.GetConfigObject(ActiveInputObjectKey);
                        diagnosticConfigObject.CopyTo(refConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with its stack trace and swallowed, including a missing
                // key in the relay or guard-link dictionaries during the comparison. Flags already
                // changed before the failure stay changed.
                Log(LogType.Error, ObjectEx.ToString(this, "OnlineSession_DiagnosticDataChanged"), "{0},{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// ChangeWarningFlagBaseOnInput
        /// </summary>
        private void ChangeWarningFlagBaseOnInput()
        {
            // For every guard link of every relay, the new input reading is compared with the last
            // stored one. On a change, the warning moves from the previously faulted node to the
            // newly faulted one. DiagnosticsDataChanged is raised once at the end if any guard
            // link changed.
            bool diagnosticChangedSinceLasttime = false;
            foreach (KeyValuePair<int, Relay> relay in Relays)
            {
                foreach (KeyValuePair<int, Dictionary<int, DeviceInfo>> guardLink in relay.Value.GuardLinks)
                {
                    // Session.UploadCIPObject is called with the stored active-input object once
                    // per guard link, before GetGuardLinkInputValue reads that same object.
                    Session.UploadCIPObject(DeviceConfiguration.GetConfigObject(ActiveInputObjectKey));

                    // The global guard-link number is (relay slot - 1) * 2 + guard-link key + 1.
                    // Relay slot 3 with key 1 gives 2 * 2 + 1 + 1 = 6, which
                    // GetGuardLinkInputValue turns back into the zero-based index 5.
                    InputData? newInputData = GetGuardLinkInputValue((relay.Key - 1) * 2 + guardLink.Key + 1);
                    // Null comes back unless Revision is B and Connection is GUARD_LINK_INTERFACE,
                    // or when the index is out of range; such guard links are skipped. The change
                    // test compares InputTags position by position with the stored reading, so
                    // identical tags in the same order count as no change even if other fields
                    // differ.
                    if (newInputData != null)
                    {
                        // No changed
                        if (!newInputData.Value.InputTags.Where((t, i) => relay.Value.GlInputvalues[guardLink.Key].InputTags[i] != t).Any())
                        {
                            Log(LogType.Info, ObjectEx.ToString(this, "ChangeWarningFlagBaseOnInput"), "GuardLink input is unchanged.");
                            continue;
                        }

                        // Clear the original warning flag
                        int oriFaultIndex = 0;
                        // When both DiagnosticActive and Faulted are 1, the Faulted node wins
                        // because it is assigned second. An index of 0 means no bit was set, and
                        // then no flag is cleared.
                        if (relay.Value.GlInputvalues[guardLink.Key].DiagnosticActive == 1)
                            oriFaultIndex = GetFaultedDeviceIndex(relay.Value.GlInputvalues[guardLink.Key].DiagnosticNode);
                        if (relay.Value.GlInputvalues[guardLink.Key].Faulted == 1)
                            oriFaultIndex = GetFaultedDeviceIndex(relay.Value.GlInputvalues[guardLink.Key].FaultedNode);
                        if (oriFaultIndex > 0)
                        {
                            Log(LogType.Info, ObjectEx.ToString(this, "ChangeWarningFlagBaseOnInput"), "Clear the original warning flag, oriFaultIndex={0}", oriFaultIndex);
                            // A device must exist at that node in this guard link; otherwise the
                            // indexer throws and the calling diagnostic handler logs the
                            // exception.
                            guardLink.Value[oriFaultIndex].IsWarning = false;
                        }

                        // Add new warning flag
                        int newFaultIndex = 0;
                        // The new reading uses the same priority, with Faulted overriding
                        // DiagnosticActive. For example, FaultedNode 4 (binary 100) gives index 3,
                        // so the device at node 3 is flagged.
                        if (newInputData.Value.DiagnosticActive == 1)
                            newFaultIndex = GetFaultedDeviceIndex(newInputData.Value.DiagnosticNode);
                        if (newInputData.Value.Faulted == 1)
                            newFaultIndex = GetFaultedDeviceIndex(newInputData.Value.FaultedNode);
                        if (newFaultIndex > 0)
                        {
                            Log(LogType.Info, ObjectEx.ToString(this, "ChangeWarningFlagBaseOnInput"), "Add new warning flag, newFaultIndex={0}", newFaultIndex);
                            guardLink.Value[newFaultIndex].IsWarning = true;
                        }

                        // Set GuardLinkInputValue
                        relay.Value.GlInputvalues[guardLink.Key] = newInputData.Value;
                        // InputData is a value type, since it is returned as InputData?, so the
                        // new reading is stored by value and becomes the baseline for the next
                        // comparison.
                        diagnosticChangedSinceLasttime = true;
                    }
                }
            }

            if (diagnosticChangedSinceLasttime)
            {
                // Raised once even when several guard links changed in this pass.
                OnDiagnosticsDataChanged();
            }
        }

        /// <summary>
        /// AddMismatchedRelayAndDevice
        /// </summary>
        /// <param name="diagnosticRelays"></param>
        /// <param name="isAdded"></param>
        private void AddMismatchedRelayAndDevice(Dictionary<int, Relay> diagnosticRelays, ref bool isAdded)
        {
            // Works in two passes. First it appends hardware-only nodes to defined guard-link
            // relays whose id matches the hardware. Then UnionAllRelaysFromHardware flags
            // mismatched relays and adds hardware-only ones. Added entries carry
            // IsAddedFromMachine so that DeleteMismatchedRelayAndDevice can remove them on going
            // offline. Exceptions are logged and swallowed, so isAdded may already be true after a
            // partial run.
            Log(LogType.Info, ObjectEx.ToString(this, "AddMismatchedRelayAndDevice"), "AddMismatchedRelayAndDevice is called");

            try
            {
                // 1. Add not existed device in the the device definition
                foreach (KeyValuePair<int, Relay> relay in Relays)
                {
                    // Nodes are appended only to GUARD_LINK_INTERFACE relays that are not flagged
                    // mismatched and that the hardware reports at the same slot.
                    if (relay.Value.RelayId == DeviceType.GUARD_LINK_INTERFACE &&
                        !relay.Value.IsRelayIdMismatched && diagnosticRelays.ContainsKey(relay.Key))
                    {
                        foreach (var guardlink in relay.Value.GuardLinks)
                        {
                            int deviceCountAccordingToDef = guardlink.Value.Count;
                            // The hardware count is read for the same guard-link key. If the
                            // hardware relay has no guard links at all, the count is 0 and nothing
                            // is appended.
                            int deviceCountAccordingToHardware = diagnosticRelays[relay.Key].GuardLinks.Count > 0
                                ? diagnosticRelays[relay.Key].GuardLinks[guardlink.Key].Count
                                : 0;
                            // Nodes are appended after the defined count, which assumes the
                            // hardware nodes are numbered upwards from 1. A definition with 3
                            // nodes and hardware with 5 adds nodes 4 and 5, each read from the
                            // hardware map at the same node number.
                            if (deviceCountAccordingToDef < deviceCountAccordingToHardware)
                            {
                                for (int i = deviceCountAccordingToDef + 1; i <= deviceCountAccordingToHardware; i++)
                                {
                                    DeviceInfo deviceInfo;
                                    DeviceType deviceId = diagnosticRelays[relay.Key].GuardLinks[guardlink.Key][i].DeviceId;
                                    // An id the definitions do not allow on a guard-link relay
                                    // becomes an UNKNOWN device, so the node still appears.
                                    if (VerifyDeviceId(deviceId))
                                    {
                                        deviceInfo = new DeviceInfo(deviceId);
                                    }
                                    else       // Added Unknow Device
                                    {
                                        deviceInfo = new DeviceInfo(DeviceType.UNKNOWN);
                                    }
                                    // This mark lets DeleteMismatchedRelayAndDevice remove the
                                    // node when the session goes offline, and lets GetMismatch
                                    // report it.
                                    deviceInfo.IsAddedFromMachine = true;
                                    guardlink.Value.Add(i, deviceInfo);
                                    isAdded = true;
                                    Log(LogType.Info, ObjectEx.ToString(this, "AddMismatchedRelayAndDevice"), "AddMismatchedRelayAndDevice: Device_index={0}, id={1}", i, deviceId);
                                }
                            }
                        }
                    }
                }

                // 2. Add relay from hardware Including : a) relay id ( possible catalog number) mismatched RelayId does not match ( even catalwg number)
                UnionAllRelaysFromHardware(diagnosticRelays, ref isAdded);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "AddMismatchedRelayAndDevice"), "{0},{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// UnionAllRelaysFromHardware
        /// </summary>
        /// <param name="diagnosticRelays"></param>
        /// <param name="isAdded"></param>
        private void UnionAllRelaysFromHardware(IReadOnlyDictionary<int, Relay> diagnosticRelays, ref bool isAdded)
        {
            // Slots are visited from 1 up to the larger of the two map counts. Example: with
            // Relays at slots 1 and 2 and hardware at 1, 2 and 3, slots 1 and 2 are compared by id
            // and slot 3 is added from hardware.
            for (int counter = (Relays.Count > diagnosticRelays.Count) ? Relays.Count : diagnosticRelays.Count, index = 1; index <= counter; index++)
            {
                // A defined relay that the hardware does not report is flagged mismatched but
                // kept, and isAdded is not set for it.
                if (!diagnosticRelays.ContainsKey(index) && Relays.ContainsKey(index))
                {
                    /* Add mismatched relays that removed from hardware */
                    Relays[index].IsRelayIdMismatched = true;
                }
                else if (diagnosticRelays.ContainsKey(index) && Relays.ContainsKey(index))
                {
                    // Same slot with a different id: the defined relay is kept and flagged, and
                    // the hardware relay is not added.
                    if (Relays[index].RelayId != diagnosticRelays[index].RelayId)
                    {
                        // Add mismatched relays that out of definition
                        Relays[index].IsRelayIdMismatched = true;
                    }
                }
                else if (diagnosticRelays.ContainsKey(index) && !Relays.ContainsKey(index))
                {
                    // AddRelayFromHardware assigns isAdded through an out parameter and sets it to
                    // true.
                    AddRelayFromHardware(diagnosticRelays, index, out isAdded);
                }
            }
        }

        /// <summary>
        /// AddRelayFromHardware
        /// </summary>
        /// <param name="diagnosticRelays"></param>
        /// <param name="index"></param>
        /// <param name="isAdded"></param>
        private void AddRelayFromHardware(IReadOnlyDictionary<int, Relay> diagnosticRelays, int index, out bool isAdded)
        {
            // A hardware GUARD_LINK_INTERFACE relay is created with its device-adding flag set.
            // Other ids keep their type if VerifyRelayId accepts them for the current Connection
            // and become UNKNOWN_RELAY otherwise, both without that flag. The hardware relay's
            // guard-link nodes are not copied here.
            Relay relay;
            // a. add new guardlink
            if (diagnosticRelays[index].RelayId == DeviceType.GUARD_LINK_INTERFACE)
            {
                relay = new Relay(diagnosticRelays[index].RelayId, true);
            }
            else
            {
                relay = VerifyRelayId(diagnosticRelays[index].RelayId)
                    ? new Relay(diagnosticRelays[index].RelayId, false)
                    : new Relay(DeviceType.UNKNOWN_RELAY, false);
            }

            relay.IsAddedFromMachine = true;
            // Relays.Add throws on an existing key; the caller reaches this method only for slots
            // that Relays does not contain.
            Relays.Add(index, relay);
            isAdded = true;
        }

        /// <summary>
        /// Delete Mismatched Relay And Device
        /// </summary>
        /// <param name="isDeleted"></param>
        private void DeleteMismatchedRelayAndDevice(ref bool isDeleted)
        {
            // Undoes what AddMismatchedRelayAndDevice added. Relays marked IsAddedFromMachine are
            // removed whole. In the remaining GUARD_LINK_INTERFACE relays that are not flagged
            // mismatched, nodes marked IsAddedFromMachine are removed. isDeleted is set when
            // something was removed and left as it was otherwise. Errors are logged and swallowed.
            Log(LogType.Info, ObjectEx.ToString(this, "DeleteMismatchedRelayAndDevice"), "DeleteMismatchedRelayAndDevice is called");

            try
            {
                // Slots 1 to 6 are scanned by number rather than by enumerating Relays, so
                // removing a relay inside the loop does not invalidate an enumerator.
                for (int relayIndex = 1; relayIndex <= 6; relayIndex ++)
                {
                    if (Relays.ContainsKey(relayIndex))
                    {
                        if (Relays[relayIndex].IsAddedFromMachine)
                        {
                            Log(LogType.Info, ObjectEx.ToString(this, "DeleteMismatchedRelayAndDevice"),
                                "DeleteMismatchedRelayAndDevice: Relay_index={0}, id={1}", relayIndex, Relays[relayIndex].RelayId);

                            Relays.Remove(relayIndex);
                            isDeleted = true;
                        }
                        else if (!Relays[relayIndex].IsRelayIdMismatched && Relays[relayIndex].RelayId == DeviceType.GUARD_LINK_INTERFACE)
                        {
                            foreach (var guardLink in Relays[relayIndex].GuardLinks)
                            {
                                if (guardLink.Value.Count != 0)
                                {
                                    // Nodes 1 to 32 are probed by number, so the inner dictionary
                                    // that loses entries is never the one being enumerated.
                                    for (int i = 1; i <= 32; i++)
                                    {
                                        if (guardLink.Value.ContainsKey(i) && guardLink.Value[i].IsAddedFromMachine)
                                        {
                                            Log(LogType.Info, ObjectEx.ToString(this, "DeleteMismatchedRelayAndDevice"),
                                                "DeleteMismatchedRelayAndDevice: Device_index={0}, id={1}", i, guardLink.Value[i].DeviceId);

                                            guardLink.Value.Remove(i);
                                            isDeleted = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "DeleteMismatchedRelayAndDevice"),"{0},{1}", ex.Message, ex.StackTrace);
            }
        }
        

        /// <summary>
        /// OnDiagnosticsDataChanged
        /// </summary>
        private void OnDiagnosticsDataChanged()
        {
            // Raised with a null sender and null EventArgs, so subscribers must read this object's
            // state themselves.
            if (DiagnosticsDataChanged != null)
            {
                DiagnosticsDataChanged(null, null);
            }
        }

        /// <summary>
        /// GetFaultedDeviceIndex
        /// </summary>
        /// <param name="nodeNumber"></param>
        /// <returns></returns>
        private int GetFaultedDeviceIndex(long nodeNumber)
        {
            // Returns the 1-based position of the lowest set bit among the low 32 bits of
            // nodeNumber, or 0 when none of them is set. Example: 12 (binary 1100) returns 3, and
            // 0 returns 0. The result is used as a node key in guard-link dictionaries.
            int result = 0;
            for (int i = 1; i <= 32; i++)
            {
                if ((nodeNumber & 1) == 1) return i;
                nodeNumber >>= 1;
            }
            return result;
        }

        /// <summary>
        /// Comparison devices
        /// </summary>
        /// <param name="relay">Configured relay</param>
        /// <param name="diagnosticRelays">Relays read from the hardware</param>
        /// <param name="changedSinceLastTime">Set when a warning flag changed</param>
        private void CompareDevices(KeyValuePair<int, Relay> relay, IReadOnlyDictionary<int, Relay> diagnosticRelays, ref bool changedSinceLastTime)
        {
            // Each defined node is compared with the hardware node at the same number and
            // guard-link key. Equal ids clear the warning and the mismatch flag; a missing or
            // different id sets both. Afterwards the guard link's input data may flag one more
            // node as faulted. changedSinceLastTime is set on any warning change and whenever a
            // faulted node is found.
            foreach (KeyValuePair<int, Dictionary<int, DeviceInfo>> guardLink in relay.Value.GuardLinks)
            {
                Log(LogType.Info, ObjectEx.ToString(this, "CompareDevices"), "GuardLink key={0}, device count={1}", guardLink.Key, guardLink.Value.Values.Count);
                // The hardware relay at this slot must have a guard link with the same key; a
                // missing one throws KeyNotFoundException, which the diagnostic handler logs.
                // Hardware nodes absent from the definition are not visited here, because
                // AddMismatchedRelayAndDevice appended them earlier.
                Dictionary<int, DeviceInfo> devices = diagnosticRelays[relay.Key].GuardLinks[guardLink.Key];
                foreach (KeyValuePair<int, DeviceInfo> device in guardLink.Value)
                {
                    if (devices.ContainsKey(device.Key) && devices[device.Key].DeviceId.Equals(device.Value.DeviceId))
                    {
                        // if the device is mismatched previously, change the warning flag.
                        if (device.Value.IsWarning)
                        {
                            device.Value.IsWarning = false;
                            changedSinceLastTime = true;
                        }

                        // The mismatch flag changes without touching changedSinceLastTime; only
                        // warning transitions count as changes in this loop.
                        device.Value.IsDeviceIdMismatched = false;
                    }

                    else
                    {
                        if (!device.Value.IsWarning)
                        {
                            device.Value.IsWarning = true;
                            changedSinceLastTime = true;
                        }

                        device.Value.IsDeviceIdMismatched = true;
                        continue;
                    }
                }

                // determine if we need to set a fault device
                Session.UploadCIPObject(DeviceConfiguration.GetConfigObject(ActiveInputObjectKey));

                // Uses the same global guard-link numbering as ChangeWarningFlagBaseOnInput, and
                // reads the input after Session.UploadCIPObject has been called on the stored
                // active-input object.
                InputData? newInputData = GetGuardLinkInputValue((relay.Key - 1) * 2 + guardLink.Key + 1);
                if (newInputData != null)
                {
                    // Faulted takes precedence over DiagnosticActive, as in
                    // ChangeWarningFlagBaseOnInput. Unlike there, no earlier warning is cleared,
                    // and a node already warning still counts as a change.
                    int newFaultIndex = 0;
                    if (newInputData.Value.DiagnosticActive == 1)
                        newFaultIndex = GetFaultedDeviceIndex(newInputData.Value.DiagnosticNode);
                    if (newInputData.Value.Faulted == 1)
                        newFaultIndex = GetFaultedDeviceIndex(newInputData.Value.FaultedNode);
                    if (newFaultIndex > 0)
                    {
                        // The faulted node must exist in the definition; otherwise the indexer
                        // throws.
                        guardLink.Value[newFaultIndex].IsWarning = true;
                        changedSinceLastTime = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the slot is missing in hardware or holds a different id, and false on
        /// a match. A match clears a raised warning. A mismatch raises the warning, and on its
        /// first raising every device of the relay is flagged too. changedSinceLastTime is set on a
        /// warning transition or when the mismatch flag turns on.
        /// </summary>
        private static bool RelayMismatchCheck(IReadOnlyDictionary<int, Relay> diagnosticRelays, KeyValuePair<int, Relay> relay,ref bool changedSinceLastTime)
        {
            if (diagnosticRelays.ContainsKey(relay.Key))
            {
                if (relay.Value.RelayId.Equals(diagnosticRelays[relay.Key].RelayId))
                {
                    if (relay.Value.IsWarning)
                    {
                        relay.Value.IsWarning = false;
                        changedSinceLastTime = true;
                    }

                    relay.Value.IsRelayIdMismatched = false;
                    // This returns false, since the flag was just cleared.
                    return relay.Value.IsRelayIdMismatched;
                }
            }

            if (!relay.Value.IsWarning)
            {
                relay.Value.IsWarning = true;
                changedSinceLastTime = true;
                SetAllDevicesWarning(relay.Value);
            }
            // A warning that was already raised does not count as a change, but turning the
            // mismatch flag on does. UnionAllRelaysFromHardware may already have set that flag
            // earlier in the same pass, and then this line adds nothing.
            changedSinceLastTime |= !relay.Value.IsRelayIdMismatched;
            relay.Value.IsRelayIdMismatched = true;
            return relay.Value.IsRelayIdMismatched;
        }

        /// <summary>
        /// Set all devices warning.
        /// </summary>
        /// <param name="relay">The relay.</param>
        private static void SetAllDevicesWarning(Relay relay)
        {
            // Flags nodes across all guard links of the relay; their mismatch flags are left as
            // they were.
            foreach (KeyValuePair<int, DeviceInfo> device in relay.GuardLinks.SelectMany(guardLink => guardLink.Value))
            {
                device.Value.IsWarning = true;
            }
        }

        /// <summary>
        /// ClearWarning
        /// </summary>
        private void ClearWarning()
        {
            // Resets the warning, mismatch and added-from-machine flags on every relay and node
            // still in Relays, keeping the entries themselves. It runs after
            // DeleteMismatchedRelayAndDevice on going offline and in DeleteOnlineRelayOrDevice.
            // Null or empty Relays, and relays or guard links with null or empty maps, are
            // skipped.
            Log(LogType.Info, ObjectEx.ToString(this, "ClearWarning"), "ClearWarning is called");

            if (Relays == null || Relays.Count == 0)
                return;

            foreach (KeyValuePair<int, Relay> relay in Relays)
            {
                if (relay.Value.IsWarning)
                    relay.Value.IsWarning = false;

                if (relay.Value.IsRelayIdMismatched)
                    relay.Value.IsRelayIdMismatched = false;

                if (relay.Value.IsAddedFromMachine)
                    relay.Value.IsAddedFromMachine = false;

                if (relay.Value.GuardLinks == null || relay.Value.GuardLinks.Count == 0)
                    continue;

                foreach (KeyValuePair<int, Dictionary<int, DeviceInfo>> guardlink in relay.Value.GuardLinks)
                {
                    if (guardlink.Value == null || guardlink.Value.Count == 0)
                        continue;

                    foreach (KeyValuePair<int, DeviceInfo> device in guardlink.Value)
                    {
                        if (device.Value.IsWarning)
                            device.Value.IsWarning = false;

                        if (device.Value.IsDeviceIdMismatched)
                            device.Value.IsDeviceIdMismatched = false;

                        if (device.Value.IsAddedFromMachine)
                            device.Value.IsAddedFromMachine = false;
                    }
                }
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Online session
        /// </summary>
        private IOnlineSession Session
        {
            // The session is created on first access with this instance passed in, so this getter
            // never returns null.
            get
            {
                if (session_ == null)
                {
                    session_ = new OnlineSession(this);
                }
                
                return session_;
            }
        }
        /// <summary>
        /// Revision module
        /// </summary>
        public Series Revision
        {
            get
            {
                return revision_;
            }

            // A different revision rebuilds DeviceConfiguration from that revision's config
            // objects, then recomputes PreConfigDataObject through Helper.SaveToCipObject. The
            // order matters: InitDeviceConfiguration resets the cached pre-configuration object to
            // null, so running it second would discard the freshly saved one. Setting the same
            // value does nothing.
            set
            {
                if (revision_ != value)
                {
                    revision_ = value;
                    InitDeviceConfiguration();
                    PreConfigDataObject = Helper.SaveToCipObject(this);
                }
            }
        }

        /// <summary>
        /// Device configuration
        /// </summary>
        public IDeviceConfiguration DeviceConfiguration
        {
            // InitDeviceConfiguration replaces this whole object on each rebuild, so a reference
            // taken before a revision change still points to the old configuration.
            get;
            private set;
        }

        /// <summary>
        /// Pre-Configure Data Object
        /// </summary>
        public IConfigObject PreConfigDataObject
        {
            // Falls back to the object keyed "00040065" in DeviceConfiguration and caches it, and
            // returns null while there is no configuration. The private setter is used by
            // Revision, Save and ReadSavedData.
            get
            {
                if (preConfigDataObject_ == null)
                {
                    if (DeviceConfiguration == null)
                    {
                        return null;
                    }
                    preConfigDataObject_ = DeviceConfiguration.GetConfigObject("00040065");
                }
                return preConfigDataObject_;
            }

            private set
            {
                preConfigDataObject_ = value;
            }
        }

        /// <summary>
        /// Gets or sets the relays.
        /// </summary>
        /// <value>The relays.</value>
        public Dictionary<int, Relay> Relays { get; set; }

        /// <summary>
        /// Gets or sets the saved data.
        /// </summary>
        /// <value>The saved data.</value>
        private string SaveData { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public Device.Core.Enum.Status Status
        {
            get
            {
                return status_;
            }

            // Changing Status drives the session. Online calls Diagnostics; any other value calls
            // Session.GoOffline directly, without the IsConnected check that DisConnect makes.
            // StatusChanged is raised after the session call, and only for a real change.
            set
            {
                if (status_ != value)
                {
                    status_ = value;
                    if (status_ == TELVEVIO.SWS.Device.Core.Enum.Status.Online)
                    {
                        Diagnostics();
                    }
                    else
                    {
                        Session.GoOffline();
                    }
                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// RPI Value
        /// </summary>
        public int RPIValue
        {
            get
            {
                return rpiValue_;
            }

            // The value is forwarded to the session only when it changes; the session's own value
            // is never read back.
            set
            {
                if (rpiValue_ != value)
                {
                    rpiValue_ = value;
                    Session.RPIValue = value;
                }
            }
        }

        /// <summary>
        /// Connection attributes
        /// </summary>
        public ConnectionAttr Connection
        {
            get
            {
                return connection_;
            }

            // Switching to NONE removes GUARD_LINK_INTERFACE and SMART_HUB_INTERFACE relays
            // through SetRelay, which raises DataChanged for each removal, and then raises
            // DataChanged once more. Other values only store the field and leave existing relays
            // as they are.
            set
            {
                if (connection_ != value)
                {
                    connection_ = value;

                    if (connection_.Equals(ConnectionAttr.NONE))
                    {
                        DeleteRelayWithGuardLink();
                        DeleteRelaySI();
                        OnDeviceDataChanged(null);
                    }
                }
            }
        }

        /// <summary>
        /// Initialize Mode
        /// </summary>
        public InitializedMode Mode { get; private set; }

        /// <summary>
        /// Target file path
        /// </summary>
        public string TargetPath { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        private Func<LogType, string, int> Logger { get; set; }

        /// <summary>
        /// Gets the simulator.
        /// </summary>
        /// <value>
        /// The simulator.
        /// </value>
        public IDeviceSimulator Simulator
        {
            get
            {
                // Created on first access with this instance passed in, then reused.
                return simulator_ ?? (simulator_ = new DeviceSimulator(this));
            }
        }

        /// <summary>
        /// Key of the config object that holds input data: "00040064" when Connection is NONE and
        /// "00040068" for any other connection. It is evaluated on each read, so it follows
        /// Connection changes.
        /// </summary>
        public string ActiveInputObjectKey
        {
            get
            {
                return Connection == ConnectionAttr.NONE ? "00040064" : "00040068";
            }
        }

        #endregion

        #region Constructs 
        /// <summary>
        /// mode 0 init (  revision, connection)
        /// </summary>
        /// <param name="revision"></param>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        public DeviceData(Device.Core.Enum.Series revision, TELVEVIO.SWS.Device.Core.Enum.ConnectionAttr connection, Func<LogType, string, int> logger)
        {
            // Logger is assigned first so that the Log calls below reach it; Log returns early
            // while Logger is null.
            Logger = logger;
            Log(LogType.Info, ObjectEx.ToString(this, ".ctor"), "DeviceData, revision={0}, connection={1}", revision, connection);
            // Relays exists before Revision is assigned, because the Revision setter passes this
            // instance to Helper.SaveToCipObject.
            Relays = new Dictionary<int, Relay>();

            // The Revision setter rebuilds the configuration only when the value differs from the
            // field's default, which is why InitDeviceConfiguration is also called explicitly
            // below. With a non-default revision, the configuration is built twice.
            Revision = revision;
            // Connection is set while Relays is still empty, so any relay deletion its setter
            // performs has nothing to remove.
            Connection = connection;
            InitDeviceConfiguration();

            // Each handler is removed before it is added, so repeating these lines cannot attach
            // it twice.
            Session.DiagnosticDataChanged -= OnlineSession_DiagnosticDataChanged;
            Session.DiagnosticDataChanged += OnlineSession_DiagnosticDataChanged;

            Session.IsOnlineChanged -= IsOnlineChangedEvent;
            Session.IsOnlineChanged += IsOnlineChangedEvent;

            Session.OnlineOfflineActionTriggered -= OnlineSession_OnlineOfflineActionTriggered;
            Session.OnlineOfflineActionTriggered += OnlineSession_OnlineOfflineActionTriggered;

            Log(LogType.Info, ObjectEx.ToString(this, ".ctor"), "DeviceData, end");

            // Set last; the saved-data constructor overwrites it with FromSavedData after its own
            // work.
            Mode = InitializedMode.FromNothing;
        }

        /// <summary>
        /// Checks only the argument type: an argument that is not OnlineChangeEventArgs throws, and
        /// a valid one is otherwise ignored.
        /// </summary>
        public void IsOnlineChangedEvent(object sender, EventArgs e)
        {
            if (!(e is OnlineChangeEventArgs))
            {
                throw new Exception("IsOnlineChangedEvent : Args of online change is invalid.");
            }
        }

        /// <summary>
        /// mode 1 init (revision connection content)
        /// </summary>
        /// <param name="revision"></param>
        /// <param name="connection"></param>
        /// <param name="content"></param>
        /// <param name="logger"></param>
        public DeviceData(Device.Core.Enum.Series revision, TELVEVIO.SWS.Device.Core.Enum.ConnectionAttr connection, string content, Func<LogType, string, int> logger)
            : this(revision, connection, logger)
        {
            // The chained constructor has already set up the logger, configuration and session
            // handlers before the saved content is read.
            Log(LogType.Info, ObjectEx.ToString(this, ".ctor"), "DeviceData, revision={0}, connection = {1}, content={2}", revision, connection, content);
            // Passing PreConfigDataObject makes the saved content load into that object, which
            // stays the cached pre-configuration object. Relays is then rebuilt by UpdateRelays.
            ReadSavedData(content,PreConfigDataObject);
            Log(LogType.Info, ObjectEx.ToString(this, ".ctor"), "DeviceData, end");
            Mode = InitializedMode.FromSavedData;
        }
        
        #endregion

        #region Events

        /// <summary>
        /// Raised with this instance as sender and null arguments by Upload, Discover, ChangeSlot,
        /// relay deletions in SetRelay and the Connection setter.
        /// </summary>
        public event EventHandler<EventArgs> DataChanged;


        /// <summary>
        /// The Status setter raises this with null arguments after it has called the session.
        /// </summary>
        public event EventHandler<EventArgs> StatusChanged;

        /// <summary>
        /// GoOffline event.
        /// </summary>
        public event EventHandler<EventArgs> GoOfflineEvent;

        /// <summary>
        /// Occurs when [update data = true] after going online or offline.
        /// </summary>
        public event EventHandler<EventArgs> UpdateDataBasedOnOnlineOffline;

        /// <summary>
        /// Occurs when [device selection changed].
        /// </summary>
        public event EventHandler<TreeItemSelectedEventArgs> DeviceSelectionChanged;

        #endregion

        #region Methods

        /// <summary>
        /// delete tree view item
        /// </summary>
        public void DeleteOnlineRelayOrDevice()
        {
            // Acts only while Status is Online. It performs the same cleanup as going offline but
            // raises no GoOfflineEvent.
            if (Status == Device.Core.Enum.Status.Online)
            {
                Log(LogType.Info, ObjectEx.ToString(this, "DeleteOnlineRelayOrDevice"), "DeleteOnlineRelayOrDevice is called");
                bool isDeleted = false;
                DeleteMismatchedRelayAndDevice(ref isDeleted);

                if (isDeleted)
                {
                    OnUpdateDataBasedOnOnlineOffline();
                }
                ClearWarning();
            }
        }

        /// <summary>
        /// tree view items selection changed
        /// </summary>
        /// <param name="slotNumber"></param>
        public void TreeItemSelectionChanged(SlotNumber slotNumber)
        {
            // The slot is passed to subscribers unchanged; nothing in this class changes on a
            // selection.
            if (DeviceSelectionChanged != null)
            {
                DeviceSelectionChanged(this, new TreeItemSelectedEventArgs(slotNumber));
            }
        }

        /// <summary>
        /// 1. select device menu item to change ID or
        /// 2. drag and drop a device menu item to change ID
        /// </summary>
        /// <param name="slotNumber"></param>
        public void TreeItemAdded(SlotNumber slotNumber)
        {
            // Ids 1 to 10 are treated as relays and any other id, including 0 and negative ones,
            // as a guard-link device. For example, DeviceId 5 sets the relay at RelaySlot. Neither
            // path raises DataChanged.
            if (0 < slotNumber.DeviceId && slotNumber.DeviceId < 11)
            {
                SetRelay(slotNumber.RelaySlot, (DeviceType)slotNumber.DeviceId);
            }
            else
            {
                SetDevice(slotNumber.RelaySlot, slotNumber.GuardLinkIndex, slotNumber.DeviceNode, (DeviceType)slotNumber.DeviceId);
            }
        }

        /// <summary>
        /// tree view item delted
        /// </summary>
        /// <param name="slotNumber"></param>
        public void TreeItemDeleted(SlotNumber slotNumber)
        {
            // Uses the same id ranges as TreeItemAdded to decide what to remove. Passing NONE to
            // SetRelay raises DataChanged, while SetDevice does not.
            if (0 < slotNumber.DeviceId && slotNumber.DeviceId < 11)
            {
                SetRelay(slotNumber.RelaySlot, DeviceType.NONE);
            }
            else
            {
                SetDevice(slotNumber.RelaySlot, slotNumber.GuardLinkIndex, slotNumber.DeviceNode, DeviceType.NONE);
            }
        }
        /// <summary>
        /// Get dedice definition list relay for treeList (delete relay and delete CSSI if connection is not HTAP )
        /// </summary>
        /// <returns></returns>
        public Dictionary<DeviceType, string> GetAvailableRelaysForMenu()
        {
            Dictionary<DeviceType, string> availableRelays = new Dictionary<DeviceType, string>();

            // Takes the first connection entry whose Value equals the numeric Connection written
            // as a string, and lists its relay definitions whose Enabled text is "TRUE" in any
            // letter case. First throws when no entry matches, and Add throws when two enabled
            // definitions share a DeviceID.
            foreach (var relayDefInfo in DeviceDefinitionParser.AvailableRelays.Connection
                .Where(m=>m.Value.Equals(((int)Connection).ToString()))
                .Select(r => r.RelayDefinitions.Where(m => m.Enabled.ToUpper().Equals("TRUE")))
                .First())
            {
                // The label pads the name and the catalog number to at least 10 characters each,
                // left aligned, with a tab between them.
                availableRelays.Add((DeviceType)Convert.ToInt32(relayDefInfo.DeviceID), string.Format("{0,-10} \t {1, -10}", relayDefInfo.Name, relayDefInfo.CatalogNum));
            }
            return availableRelays;
        }

        /// <summary>
        /// Get dedice definition list device for treeList
        /// </summary>
        /// <returns></returns>
        public Dictionary<DeviceType, string> GetAvailableDevicesForMenu()
        {
            Dictionary<DeviceType, string> availableDevices = new Dictionary<DeviceType, string>();
            // Picks the first connection entry matching Connection, then the first of its enabled
            // relay definitions that has an enabled device, and lists that definition's enabled
            // devices. Devices of later relay definitions are not included.
            foreach (var deviceDefInfo in DeviceDefinitionParser.AvailableRelays.Connection
                .Where(m => m.Value.Equals(((int)Connection).ToString()))
                .Select(r => r.RelayDefinitions.Where(m => m.Enabled.ToUpper().Equals("TRUE"))
                .ToList()).First().Find(r => r.Devices.Exists(d => d.Enabled.ToUpper().Equals("TRUE"))).Devices.Where(d => d.Enabled.ToUpper().Equals("TRUE")))
            {
                availableDevices.Add((DeviceType)Convert.ToInt32(deviceDefInfo.DeviceID), string.Format("{0,-10} \t {1, -10}", deviceDefInfo.Name, deviceDefInfo.CatalogNum));
            }

            return availableDevices;
        }

        public DialogResult ShowMessage(string caption, string title, string message, MessageBoxButton buttons, MessageBoxImage image, string captionArg, string msgArgOne, string msgArgTwo, string msgArgThree, string msgArgFour)
        {
            SWSMessageBox swsMessageBox = new SWSMessageBox(caption, title, message, buttons, image, captionArg, msgArgOne, msgArgTwo, msgArgThree, msgArgFour);
            // ShowDialog blocks until the dialog closes and returns its result.
            return swsMessageBox.ShowDialog();
        }

        /// <summary>
        /// UpdateRelays
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, Relay> UpdateRelays()
        {
            // Reads slots 1 to 6 from the configuration object keyed "00040065" and builds a new
            // map, leaving Relays untouched; callers assign the result themselves. Slots whose id
            // is NONE are left out, so the keys can have gaps. Any exception is logged and
            // rethrown.
            Log(LogType.Info, ObjectEx.ToString(this, "UpdateRelays"), "UpdateRelays begin");
            Dictionary<int, Relay> result = new Dictionary<int, Relay>();

            try
            {
                for (int index = 0; index < 6; index++)
                {
                    DeviceType relayId = GetRelayId(index + 1);
                    Log(LogType.Info, ObjectEx.ToString(this, "UpdateRelays"), "UpdateRelays.GetRelayId index={0}, id={1}", index + 1, relayId);
                    if (!relayId.Equals(DeviceType.NONE))
                    {
                        // The device-adding flag comes from
                        // DeviceDefinitionParser.CanAddDeviceToRelay, asked with DeviceType.NONE
                        // as the device under the current Connection.
                        bool canAddDevice = DeviceDefinitionParser.CanAddDeviceToRelay(relayId, DeviceType.NONE, Connection);
                        Relay relay = new Relay(relayId, canAddDevice)
                        {
                            CatalogNum = DeviceDefinitionParser.GetCatalogNum(relayId, Connection)
                        };


                        // Guard-link nodes are read only for Series B with a GUARD_LINK_INTERFACE
                        // connection; in other cases relays get no nodes here.
                        if (Revision == Series.B && Connection == ConnectionAttr.GUARD_LINK_INTERFACE)
                        {
                            // The two guard links are read as 1 and 2 but stored under keys 0 and
                            // 1. A guard link without nodes is not stored, so a relay can have key
                            // 1 without key 0.
                            for (int j = 0; j < 2; j++)
                            {
                                Dictionary<int, DeviceInfo> diagnosticDeviceInfo = GetGuardLinkDeviceIds(index + 1, j + 1);
                                if (diagnosticDeviceInfo.Count != 0)
                                {
                                    if (relay.GuardLinks.ContainsKey(j))
                                    {
                                        relay.GuardLinks[j] = diagnosticDeviceInfo;
                                    }
                                    else
                                    {
                                        relay.GuardLinks.Add(j, diagnosticDeviceInfo);
                                    }
                                }
                            }
                        }
                        Log(LogType.Info, ObjectEx.ToString(this, "UpdateRelays"), "UpdateRelays, add relay, slot={0}, id={1}", index + 1, relay);
                        result.Add(index + 1, relay);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "UpdateRelays"), "UpdateRelays failed, {0},{1}", ex.Message, ex.StackTrace);
                throw;
            }
            Log(LogType.Info, ObjectEx.ToString(this, "UpdateRelays"), "UpdateRelays end");

            return result;
        }

        /// <summary>
        /// Log
        /// </summary>
        /// <param name="message"></param>
        public void Log(LogType logLevel, string typeName, object message, params object[] args)
        {
            // Without a logger, every call does nothing.
            if (Logger == null)
                return;
            // Without format arguments the message is appended as is, so text containing braces,
            // such as an exception message, is never passed to string.Format. Example:
            // Log(LogType.Info, "Save", "n={0}", 3) sends "Save | n=3".
            if (args == null || !args.Any())
            {
                Logger(logLevel, CombineLog(typeName) + message);
                return;
            }

            Logger(logLevel, CombineLog(typeName) + string.Format(message.ToString(), args));
        }

        /// <summary>
        /// Save relays information
        /// </summary>
        /// <returns>data.</returns>
        public string Save()
        {
            // PreConfigDataObject is rebuilt from the current state before serializing. Relays are
            // written in slot order, and the result is kept in SaveData for ReloadData as well as
            // returned.
            PreConfigDataObject = Helper.SaveToCipObject(this);
            string data = PersistenceOperater.WriteData(Relays.OrderBy(r => r.Key).ToDictionary(x => x.Key, x => x.Value));
            Log(LogType.Info, ObjectEx.ToString(this, "Save"), "Save savedData={0}", data);
            SaveData = data;
            return data;
        }

        /// <summary>
        /// Get mounted relays
        /// </summary>
        public List<string> GetRelayCatalogNums()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                // Slots 1 to 6 in order, skipping relays added from hardware; catalog numbers are
                // looked up for the current Connection.
                if (Relays.ContainsKey(i + 1) && !Relays[i + 1].IsAddedFromMachine)
                {
                    string name = GetCatalogNum(Relays[i + 1].RelayId);
                    names.Add(name);
                    Log(LogType.Info, ObjectEx.ToString(this, "GetRelayCatalogNums"), "GetRelayCatalogNums name={0}", name);
                }
            }
            return names;
        }

        /// <summary>
        /// Get guardLink Sizes
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        /// <returns></returns>
        public List<int> GetGuardLinkSizes(int relayIndex)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetGuardLinkSizes"), "GetGuardLinkSizes relayIndex={0}", relayIndex);
            List<int> result = new List<int>();

            // Revisions other than B get an empty list. For B, a relay must exist at relayIndex
            // because the indexer throws otherwise. Two sizes are returned for keys 0 and 1; three
            // nodes on key 0 and no key 1 gives [3, 0].
            if (Revision != Series.B)
            {
                return result;
            }

            Relay relay = Relays[relayIndex];
            for (int i = 0; i < 2; i++)
            {
                if (!relay.GuardLinks.ContainsKey(i))
                {
                    result.Add(0);
                }
                else
                {
                    var guardLink = relay.GuardLinks[i];
                    result.Add(guardLink.Count);
                    Log(LogType.Info, ObjectEx.ToString(this, "GetGuardLinkSizes"), "GetGuardLinkSizes sizes={0}", guardLink.Count);
                }
            }
            return result;
        }

        /// <summary>
        /// Get catalog num
        /// </summary>
        /// <param name="deviceId">DeviceId</param>
        /// <returns></returns>
        public string GetCatalogNum(DeviceType deviceId)
        {
            // Both overloads only log around DeviceDefinitionParser.GetCatalogNum; this one uses
            // the current Connection.
            Log(LogType.Info, ObjectEx.ToString(this, "GetCatalogNum"), "GetCatalogNum deviceId={0}", deviceId);
            string catalogNum = DeviceDefinitionParser.GetCatalogNum(deviceId, Connection);
            Log(LogType.Info, ObjectEx.ToString(this, "GetCatalogNum"), "GetCatalogNum name={0}", catalogNum);
            return catalogNum;
        }

        /// <summary>
        /// Get catalog num
        /// </summary>
        /// <param name="deviceId">DeviceId</param>
        /// <param name="connection">Connection</param>
        /// <returns></returns>
        public string GetCatalogNum(DeviceType deviceId, ConnectionAttr connection)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetCatalogNum"), "GetCatalogNum deviceId={0}", deviceId);
            string catalogNum = DeviceDefinitionParser.GetCatalogNum(deviceId, connection);
            Log(LogType.Info, ObjectEx.ToString(this, "GetCatalogNum"), "GetCatalogNum name={0}", catalogNum);
            return catalogNum;
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public void CleanUp()
        {
            // Does nothing when no configuration was built.
            if (DeviceConfiguration != null)
                DeviceConfiguration.Cleanup();
        }

        /// <summary>
        /// Get available slots.
        /// </summary>
        /// <param name="currentSlot">slot to be included.</param>
        /// <returns></returns>
        public int[] GetAvailableSlots(int currentSlot)
        {
            // Returns the free relay slots among 1 to 6 plus currentSlot, sorted, so a relay being
            // moved can keep its own slot. Example: relays at 1 and 3 with currentSlot 3 give [2,
            // 3, 4, 5, 6]. A currentSlot of 0 adds nothing.
            Log(LogType.Info, ObjectEx.ToString(this, "GetAvailableSlots"), "GetAvailableSlots slot={0}", currentSlot);
            List<int> availableSlots = new List<int>();

            for (int i = 0; i < 6; i++)
            {
                if (!Relays.ContainsKey(i + 1))
                {
                    availableSlots.Add(i + 1);
                    Log(LogType.Info, ObjectEx.ToString(this, "GetAvailableSlots"), "GetAvailableSlots slot={0}", i + 1);
                }
            }

            if (currentSlot != 0 && !availableSlots.Contains(currentSlot))
            {
                availableSlots.Add(currentSlot);
            }

            availableSlots.Sort();

            return availableSlots.ToArray();
        }

        /// <summary>
        /// Get available DeviceIndexes.
        /// </summary>
        /// <param name="relayIndex">index of the relay.</param>
        /// <param name="guardLinkIndex">index of the GuardLink.</param>
        /// <param name="currentDeviceSlot">slot index to be included.</param>
        /// <returns></returns>
        public int[] GetAvailableDeviceSlots(int relayIndex, int guardLinkIndex, int currentDeviceSlot)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetAvailableDeviceSlots"), "GetAvailableDeviceSlots relayIndex={0}, guardLinkIndex={1}, deviceIndex={2}", relayIndex, guardLinkIndex, currentDeviceSlot);
            // Returns null when the relay or the guard link is missing. Otherwise returns the free
            // nodes among 1 to 32 plus currentDeviceSlot, sorted. Unlike GetAvailableSlots,
            // currentDeviceSlot is added even when it is 0.
            List<int> availableSlots = new List<int>();

            // If relayIndex/guardLinkIndex is not found
            if (!Relays.ContainsKey(relayIndex))
                return null;

            Relay relay = Relays[relayIndex];

            // Guard-link numbers map to keys by parity: 1 gives key 0, 2 gives key 1, and 3 gives
            // key 0 again.
            int glKey = (guardLinkIndex - 1) % 2;
            if (!relay.GuardLinks.ContainsKey(glKey))
                return null;

            Dictionary<int, DeviceInfo> devices = relay.GuardLinks[glKey];

            for (int i = 0; i < 32; i++)
            {
                if (!devices.ContainsKey(i + 1))
                {
                    availableSlots.Add(i + 1);
                    Log(LogType.Info, ObjectEx.ToString(this, "GetAvailableDeviceSlots"), "GetAvailableDeviceSlots slot={0}", i + 1);
                }
            }

            if (!availableSlots.Contains(currentDeviceSlot))
            {
                availableSlots.Add(currentDeviceSlot);
                Log(LogType.Info, ObjectEx.ToString(this, "GetAvailableDeviceSlots"), "GetAvailableDeviceSlots slot={0}", currentDeviceSlot);
            }

            availableSlots.Sort();

            return availableSlots.ToArray();
        }
        

        /// <summary>
        /// Change lot.
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        /// <param name="guardLinkIndex">Index of the guard link.</param>
        /// <param name="deviceIndex">Index of the device.</param>
        /// <param name="targetIndex">Index of the target.</param>
        public void ChangeSlot(int relayIndex, int guardLinkIndex, int deviceIndex, int targetIndex)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "ChangeSlot"), "ChangeSlot relayIndex={0}, guardLinkIndex={1}, deviceIndex={2}, targetIndex={3}", relayIndex, guardLinkIndex, deviceIndex, targetIndex);
            // A guardLinkIndex of 0 means the relay itself moves; otherwise a node moves within
            // one guard link. DataChanged is raised after either move, but not when validation
            // throws.
            if (guardLinkIndex == 0)
            {
                // Change Relay Slot
                ChangeRelaySlot(relayIndex, targetIndex);
            }
            else
            {
                // Change Device Slot
                ChangeDeviceSlot(relayIndex, guardLinkIndex, deviceIndex, targetIndex);
            }
            OnDeviceDataChanged(null);
            Log(LogType.Info, ObjectEx.ToString(this, "ChangeSlot"), "ChangeSlot end");
        }
        /// <summary>
        /// Creates the configuration object.
        /// </summary>
        /// <param name="configKey">The configuration key.</param>
        /// <returns></returns>
        public IConfigObject CreateConfigObject(string configKey)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "CreateConfigObject"), "CreateConfigObject configKey={0}", configKey);
            // The factory builds the object for the current Revision. A null result is returned as
            // it is; only the log line is skipped.
            IConfigObject configObject = new ConfigObjectFactory().CreateConfigObject(configKey,Revision);
            if (configObject != null)
            {
                Log(LogType.Info, ObjectEx.ToString(this, "CreateConfigObject"), "CreateConfigObject ClassCode={0},InstanceId={1}", configObject.ClassCode, configObject.InstanceId);
            }
            return configObject;
        }

        /// <summary>
        /// Determines whether guareLink is active.
        /// </summary>
        /// <param name="guardLinkIndex">Index of the guard link.</param>
        /// <returns>
        ///   <c>true</c> if the guard link is active; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGuardLinkActive(int guardLinkIndex)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "IsGuardLinkActive"), "GetGuardLinkDiagnosticTap8Pin : guardLinksSlot = {0}", guardLinkIndex.ToString());
            // Accepts global guard-link numbers 1 to 12 and passes the zero-based index to
            // Helper.GetRelaySlotGlSlotByGlIndex. Returns false when the number is out of range,
            // the relay slot is empty or the active-input object is absent. Otherwise returns the
            // Active value for that relay slot and guard-link slot, converted to bool.
            if (guardLinkIndex < 1 || guardLinkIndex > 12)
            {
                return false;
            }

            int relaySlot, glSlot;
            Helper.GetRelaySlotGlSlotByGlIndex(guardLinkIndex - 1, out relaySlot, out glSlot);

            // If relayIndex/guardLinkIndex is not found
            if (!Relays.ContainsKey(relaySlot))
            {
                return false;
            }

            IConfigObject configObject = DeviceConfiguration.GetConfigObject(ActiveInputObjectKey);
            if (configObject == null) return false;

            var inputData = new InputData(configObject, relaySlot, glSlot);
            Log(LogType.Info, ObjectEx.ToString(this, "IsGuardLinkActive"), "GetGuardLinkDiagnosticTap8Pin end");
            return Convert.ToBoolean(inputData.Active);
        }

        /// <summary>
        /// GetDeviceType
        /// </summary>
        /// <param name="relayIndex"></param>
        /// <param name="guardLinkIndex"></param>
        /// <param name="deviceIndex"></param>
        /// <returns></returns>
        public DeviceType GetDeviceType(int relayIndex, int guardLinkIndex, int deviceIndex)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetDeviceType"), "GetDeviceType start");
            // A relayIndex of 0 or less gives NONE. With guardLinkIndex 0, the relay id at that
            // slot is returned. Otherwise a node id is returned only for a GUARD_LINK_INTERFACE
            // relay that has the node; that branch reads the relay and the guard link without
            // checks, so both must exist.
            if (relayIndex > 0)
            {
                if (guardLinkIndex == 0)
                {
                    if (Relays.ContainsKey(relayIndex))
                    {
                        return Relays[relayIndex].RelayId;
                    }
                    return DeviceType.NONE;
                }
                else
                {
                    if (deviceIndex > 0)
                    {
                        if (Relays[relayIndex].RelayId.Equals(DeviceType.GUARD_LINK_INTERFACE))
                        {
                            if (Relays[relayIndex].GuardLinks[(guardLinkIndex - 1) % 2].ContainsKey(deviceIndex))
                            {
                                return
                                    Relays[relayIndex].GuardLinks[(guardLinkIndex - 1) % 2][deviceIndex].DeviceId;
                            }
                        }
                    }
                }
            }
            Log(LogType.Info, ObjectEx.ToString(this, "GetDeviceType"), "GetDeviceType end");
            return DeviceType.NONE;
        }

        /// <summary>
        /// Get mismatch status
        /// </summary>
        /// <param name="relayIndex">index of the relay.</param>
        /// <param name="guardLinkIndex"> index of the Guard Link.</param>
        /// <param name="deviceIndex">index of the device .</param>
        /// <param name="isIdMismatched">is Id mismatched.</param>
        /// <param name="catalog">catalog.</param>
        public void GetMismatch(int relayIndex, int guardLinkIndex, int deviceIndex, out bool isIdMismatched, out string catalog)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetMismatch"), "GetMismatch: relayIndex = {0},guardLinkIndex = {1}, deviceIndex = {2}", relayIndex, guardLinkIndex, deviceIndex);
            // Out parameters are given their defaults first: not mismatched, with an empty
            // catalog.
            isIdMismatched = false;
            catalog = string.Empty;
            Log(LogType.Info, ObjectEx.ToString(this, "GetMismatch"), "GetMismatch start");
            if (relayIndex > 0)
            {
                // if id mismatched
                if (guardLinkIndex == 0 && Relays.ContainsKey(relayIndex))
                {
                    // A relay counts as mismatched when it is flagged so or was added from
                    // hardware. Its catalog then comes from GetRelayCatalogNum, which reads the id
                    // stored in the configuration object keyed "00040065" rather than the id in
                    // Relays.
                    bool isRelayIdMismatch = Relays[relayIndex].IsRelayIdMismatched;
                    bool isAddedFromMachine = Relays[relayIndex].IsAddedFromMachine;

                    if (isRelayIdMismatch || isAddedFromMachine)
                    {
                        isIdMismatched = true;
                        catalog = GetRelayCatalogNum(relayIndex);
                        return;
                    }
                }
                else
                {
                    // This branch is also reached when guardLinkIndex is 0 but the slot is empty,
                    // and the guardLinkIndex test then leaves the defaults. For nodes, the relay
                    // and the guard-link key must exist, because they are read without checks.
                    if (guardLinkIndex > 0 && deviceIndex > 0)
                    {
                        int glKey = (guardLinkIndex - 1) % 2;
                        if (Relays[relayIndex].RelayId.Equals(DeviceType.GUARD_LINK_INTERFACE) && Relays[relayIndex].GuardLinks[glKey].ContainsKey(deviceIndex))
                        {
                            bool isDeviceIdMismatch = Relays[relayIndex].GuardLinks[glKey][deviceIndex].IsDeviceIdMismatched;
                            bool isAddedFromMachine = Relays[relayIndex].GuardLinks[glKey][deviceIndex].IsAddedFromMachine;

                            if (isDeviceIdMismatch || isAddedFromMachine)
                            {
                                isIdMismatched = true;
                                // GetDeviceCatalogNum looks the id up by guard-link number and
                                // node through the two-argument form of
                                // Helper.CalculateFullNameIndex.
                                catalog = GetDeviceCatalogNum(guardLinkIndex, deviceIndex);
                                Log(LogType.Info, ObjectEx.ToString(this, "GetMismatch"), "Catalog number is = {0}", catalog);
                            }
                        }
                    }
                }
            }
            Log(LogType.Info, ObjectEx.ToString(this, "GetMismatch"), "GetMismatch end");
        }

        /// <summary>
        /// Set the target path to GoOnline upload the CIP object
        /// </summary>
        /// <param name="atype"></param>
        /// <param name="driverId"></param>
        /// <param name="wControl"></param>
        /// <param name="dwLength"></param>
        /// <param name="baPath"></param>
        public void SetTargetCipPath(UInt32 atype, int driverId, UInt16 wControl, UInt32 dwLength, byte[] baPath)
        {
            // Each path byte is logged on its own line before the call is forwarded. An exception
            // is logged with its message only and not rethrown.
            if (Session == null) return;

            try
            {
                Log(LogType.Info, ObjectEx.ToString(this, "SetTargetCipPath"), "SetTargetCipPath: atype={0}, driverId={1},wControl={2},dwLength={3}", atype, driverId, wControl, dwLength);
                for(int i=0;i<baPath.Length;i++)
                {
                    Log(LogType.Info, ObjectEx.ToString(this, "SetTargetCipPath"), "SetTargetCipPath: baPath={0}", baPath[i].ToString());
                }
                Session.SetTargetCipPath(atype, driverId, wControl,dwLength,  baPath);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "SetTargetCipPath"), "SetTargetCipPath exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Set the target path to GoOnline upload the json file
        /// </summary>
        /// <param name="path"></param>
        public void SetTargetPath(string path)
        {
            // As in SetTargetCipPath, errors from the session are logged and swallowed.
            if (Session == null) return;

            try
            {
                Log(LogType.Info, ObjectEx.ToString(this, "SetTargetPath"), "SetTargetPath: path={0}", path);
                Session.SetTargetPath(path);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "SetTargetPath"), "SetTargetPath exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// GetConfigData
        /// </summary>
        /// <returns></returns>
        public string GetConfigData()
        {
            Log(LogType.Info, ObjectEx.ToString(this, "GetConfigData"), "GetConfigData start, Revision={0}", (int)Revision);
            StringBuilder data = new StringBuilder();
            // The fixed text is written unchanged ahead of the hex form of the pre-configuration
            // packet, and the whole is wrapped in Data tags. PreConfigDataObject must not be null
            // here.
            data.Append("<Data>8A 01 00 00 65 00 00 00 ");
            string configData = ConvertUtil.ConvertBytesToHexString(PreConfigDataObject.ToPacket(), false);
            data.Append(configData);
            data.Append("</Data>");
            Log(LogType.Info, ObjectEx.ToString(this, "GetConfigData"), "GetConfigData end, result={0}", data.ToString());
            return data.ToString();
        }

        /// <summary>
        /// Check if empty slots existed between parents.
        /// if the other node in non-empty slots, return false, Else return true;
        /// </summary>
        /// <returns></returns>
        public bool EmptySlotValidation()
        {
            // Relay slots must pass Helper.CheckConsecutive after sorting, and for Series A or
            // connection NONE that is the only check. Otherwise each guard link's node numbers are
            // sorted and checked the same way. The first failure returns false.
            List<int> relaySlots = Relays.Keys.ToList();
            relaySlots.Sort();
            if (!Helper.CheckConsecutive(relaySlots))
                return false;

            if (Revision.Equals(Series.A) || Connection.Equals(ConnectionAttr.NONE))
                return true;

            foreach (var deviceSlots in from relay in Relays from guardLink in relay.Value.GuardLinks select guardLink.Value.Keys.ToList())
            {
                deviceSlots.Sort();
                if (!Helper.CheckConsecutive(deviceSlots))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether [is dg consecutive and from beginning].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is dg consecutive and from beginning]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsDGConsecutiveAndFromBeginning()
        {
            // Only GUARD_LINK_INTERFACE relay slots are collected, sorted and passed to
            // Helper.CheckConsecutive.
            List<int> relaySlots = (from r in Relays where r.Value.RelayId == DeviceType.GUARD_LINK_INTERFACE select r.Key).ToList();
            relaySlots.Sort();
            return Helper.CheckConsecutive(relaySlots);
        }

        /// <summary>
        /// Get GuardLinkInputValue
        /// </summary>
        /// <param name="guardLinkIndex">index: 1,2,...12.</param>
        /// <returns></returns>
        public InputData? GetGuardLinkInputValue(int guardLinkIndex)
        {
            // Converts the 1-based guard-link number into the 0-based index that FetchGlInputData
            // expects, so 6 becomes 5. The result is null unless Revision is B and Connection is
            // GUARD_LINK_INTERFACE.
            guardLinkIndex--;
            Log(LogType.Info, ObjectEx.ToString(this, "GetGuardLinkInputValue"), "GetGuardLinkInputValue {0} start", guardLinkIndex);
            InputData? inputData = null;
            if (Revision.Equals(Series.B))
            {
                if (Connection.Equals(ConnectionAttr.GUARD_LINK_INTERFACE))
                {
                    inputData = FetchGlInputData(guardLinkIndex);
                }
            }
            Log(LogType.Info, ObjectEx.ToString(this, "GetGuardLinkInputValue"), "GetGuardLinkInputValue is end");
            return inputData;
        }

        /// <summary>
        /// VerifyRelayId
        /// </summary>
        /// <param name="relayId"></param>
        /// <returns></returns>
        public bool VerifyRelayId(DeviceType relayId)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "VerifyRelayId"), "VerifyRelayId is called: relayId = {0}", relayId.ToString());
            // Forwards to the definitions with the current Connection.
            return DeviceDefinitionParser.VerifyRelayId(relayId, Connection);
        }

        /// <summary>
        /// VerifyDeviceId
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public bool VerifyDeviceId(DeviceType deviceId)
        {
            Log(LogType.Info, ObjectEx.ToString(this, "VerifyDeviceId"), "VerifyDeviceId is called: deviceId = {0}", deviceId.ToString());
            // Devices are checked against a GUARD_LINK_INTERFACE relay, whichever relay they sit
            // on.
            return DeviceDefinitionParser.CanAddDeviceToRelay(DeviceType.GUARD_LINK_INTERFACE, deviceId, Connection);
        }
        /// <summary>
        /// Reload data
        /// </summary>
        /// <param name="revision"></param>
        /// <param name="connection"></param>
        public void ReloadData(int revision, int connection)
        {
            // Order matters. Revision may rebuild DeviceConfiguration, Connection may remove
            // relays, and only then is SaveData read into the configuration object keyed
            // "00040065" and Relays rebuilt from it. SaveData holds whatever the last Save stored,
            // and it is null before any Save.
            Log(LogType.Info, ObjectEx.ToString(this, "ReloadData"), "ReloadData SavedData={0}", SaveData);
            Revision = (Series)revision;
            Connection = (ConnectionAttr)connection;
            ReadSavedData(SaveData,null);
            Log(LogType.Info, ObjectEx.ToString(this, "ReloadData"), "ReloadData is end");
        }

        /// <summary>
        /// Get Sorted RelayIds
        /// </summary>
        /// <returns></returns>
        public int[] GetSortedRelayIds()
        {
            // Relay ids in slot order, skipping NONE, returned as the enum's integer values.
            return Relays.OrderBy(r => r.Key).Where(relay => relay.Value.RelayId != DeviceType.NONE).Select(relay => (int)relay.Value.RelayId).ToArray();
        }

        #region Private function

        private InputData? FetchGlInputData(int guardLinkIndex)
        {
            // Valid indexes are 0 to 11; any other index is logged as an error and gives null.
            if (guardLinkIndex > 11 || guardLinkIndex < 0)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "FetchGlInputData"), "guardLinkIndex is wrong, please set the guardLinkIndex is from 0 to 11");
                return null;
            }
            // get inputdata list
            int relaySlot, glSlot;

            // Helper.GetRelaySlotGlSlotByGlIndex splits the index into the relay slot and
            // guard-link slot from which InputData reads.
            Helper.GetRelaySlotGlSlotByGlIndex(guardLinkIndex, out relaySlot, out glSlot);

            IConfigObject configObject = DeviceConfiguration.GetConfigObject(ActiveInputObjectKey);
            if (configObject == null) return null;

            // The reading comes from the stored active-input object for the current Connection,
            // and each of its input tags is logged.
            var inputData = new InputData(configObject, relaySlot, glSlot);
            foreach (uint inputTag in inputData.InputTags)
            {
                Log(LogType.Info, ObjectEx.ToString(this, "FetchGlInputData"), "GetGuardLinkInputValue, {0}", inputTag);
            }
            return inputData;
        }

        /// <summary>
        /// Set relay
        /// </summary>
        /// <param name="relayIndex"></param>
        /// <param name="relayId"></param>
        private void SetRelay(int relayIndex, DeviceType relayId)
        {
            // Validates the slot and, for a non-NONE id, that the definitions allow it under the
            // current Connection; failures are logged and rethrown. NONE removes the relay, with
            // no error if the slot is empty, and raises DataChanged. An existing relay is changed
            // in place and a free slot gets a new relay, neither raising DataChanged.
            Log(LogType.Info, ObjectEx.ToString(this, "SetRelay"), "SetRelay relayIndex={0}, relayId={1}", relayIndex, relayId);
            try
            {
                // verify the params
                VerifySlotIndex(relayIndex);

                if (!relayId.Equals(DeviceType.NONE) && !DeviceDefinitionParser.VerifyRelayId(relayId, Connection))
                    throw new ArgumentException(string.Format("Invalid Relay ID {0}.", relayId));

                if (relayId.Equals(DeviceType.NONE))
                {
                    // Delete the relay
                    Relays.Remove(relayIndex);
                    OnDeviceDataChanged(null);
                }
                else
                {
                    // Change or set the relay
                    if (Relays.ContainsKey(relayIndex))
                    {
                        // Changing the id in place keeps the relay's guard-link nodes and the
                        // device-adding flag it was constructed with.
                        Relay relay = Relays[relayIndex];
                        relay.RelayId = relayId;
                        relay.CatalogNum = DeviceDefinitionParser.GetCatalogNum(relayId, Connection);

                    }
                    else
                    {
                        bool canAddDevice = DeviceDefinitionParser.CanAddDeviceToRelay(relayId, DeviceType.NONE, Connection);
                        Relay relay = new Relay(relayId, canAddDevice)
                                          {
                                              CatalogNum = DeviceDefinitionParser.GetCatalogNum(relayId, Connection)
                                          };
                        Log(LogType.Info, ObjectEx.ToString(this, "SetRelay"), "SetRelay, add relay, relayIndex={0}, relay={1}", relayIndex, relay.RelayId);
                        Relays.Add(relayIndex, relay);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "SetRelay"), "{0},{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Set device
        /// </summary>
        /// <param name="relayIndex"></param>
        /// <param name="guardLinkIndex"></param>
        /// <param name="deviceIndex"></param>
        /// <param name="deviceId"></param>
        private void SetDevice(int relayIndex, int guardLinkIndex, int deviceIndex, DeviceType deviceId)
        {
            // Rejects Series A and connection NONE, then validates the indexes. For a real id, it
            // checks that the relay at relayIndex accepts that device. Errors are logged and
            // rethrown.
            Log(LogType.Info, ObjectEx.ToString(this, "SetDevice"), "SetDevice relayIndex={0}, guardLinkIndex={1}, deviceIndex={2}, deviceId={3}", relayIndex, guardLinkIndex, deviceIndex, deviceId);
            try
            {
                if (Revision == Series.A || Connection == ConnectionAttr.NONE)
                    throw new Exception("No Device with Revision 1.");

                // verify the params
                VerifyDeviceIndex(relayIndex, guardLinkIndex, deviceIndex);

                // verify the params
                if (!deviceId.Equals(DeviceType.NONE))
                {
                    // Relays[relayIndex] must exist here, because VerifyDeviceIndex checks only
                    // the range.
                    DeviceType relayId = Relays[relayIndex].RelayId;
                    if (!DeviceDefinitionParser.CanAddDeviceToRelay(relayId, deviceId, Connection))
                        throw new Exception(string.Format("The Device {0} cannot be added to Relay {1}.", deviceId, relayId));
                }

                // Get the devices
                Relay relay = Relays[relayIndex];
                // Guard-link numbers 1 to 12 fold to keys 0 and 1 by parity. A missing key is
                // created even when the call deletes, which leaves an empty guard link behind.
                int glKey = (guardLinkIndex - 1) % 2;
                if (!relay.GuardLinks.ContainsKey(glKey))
                    relay.GuardLinks.Add(glKey, new Dictionary<int, DeviceInfo>());
                Dictionary<int, DeviceInfo> devices = relay.GuardLinks[glKey];
                // Exactly one of the three steps below applies. NONE removes an existing node; a
                // real id replaces the node's DeviceInfo with this new object or adds it. NONE on
                // an empty node does nothing.
                DeviceInfo deviceInfo = new DeviceInfo(deviceId)
                                            {
                                                DeviceCatalogNum = DeviceDefinitionParser.GetCatalogNum(deviceId, Connection)
                                            };
                // check if the original device is empty
                if (devices.ContainsKey(deviceIndex) && deviceId.Equals(DeviceType.NONE))
                    devices.Remove(deviceIndex);
                // change the device
                if (devices.ContainsKey(deviceIndex) && !deviceId.Equals(DeviceType.NONE))
                    devices[deviceIndex] = deviceInfo;

                // add the device
                if (!devices.ContainsKey(deviceIndex) && !deviceId.Equals(DeviceType.NONE))
                    devices.Add(deviceIndex, deviceInfo);

            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "SetDevice"), "{0},{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Change device index.
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        /// <param name="guardLinkIndex">Index of the guard link.</param>
        /// <param name="deviceIndex">Index of the device.</param>
        /// <param name="targetIndex">Index of the target.</param>
        private void ChangeDeviceSlot(int relayIndex, int guardLinkIndex, int deviceIndex, int targetIndex)
        {
            // verify the params
            VerifyDeviceIndex(relayIndex, guardLinkIndex, deviceIndex, targetIndex);

            // The relay and its guard-link key must exist, and deviceIndex must hold a node;
            // otherwise an indexer throws KeyNotFoundException. The range check above covers
            // deviceIndex and targetIndex alike.
            Relay relay = Relays[relayIndex];
            int glKey = (guardLinkIndex - 1) % 2;
            Dictionary<int, DeviceInfo> devices = relay.GuardLinks[glKey];
            DeviceInfo device = devices[deviceIndex];
            // An existing device at the target node is overwritten, not swapped. The source node
            // is removed after the copy, unless it is the target.
            if (devices.ContainsKey(targetIndex))
            {
                devices[targetIndex] = device;
            }
            else
            {
                devices.Add(targetIndex, device);
            }
            if (targetIndex != deviceIndex)
                devices.Remove(deviceIndex);
        }

        /// <summary>
        /// Change relay slot.
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        /// <param name="targetIndex">Index of the target.</param>
        private void ChangeRelaySlot(int relayIndex, int targetIndex)
        {
            // verify the params
            VerifySlotIndexes(relayIndex, targetIndex);

            // Both slots were range-checked above, and relayIndex must hold a relay.
            Relay relay = Relays[relayIndex];
            // The relay is stored at the target before the source key is removed, so the object is
            // never unreferenced in between. A relay moved to its own slot stays.
            Relays[targetIndex] = relay;
            if (targetIndex != relayIndex)
                Relays.Remove(relayIndex);
        }

        /// <summary>
        /// Verify relay index only
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        private void VerifySlotIndex(int relayIndex)
        {
            try
            {
                // Accepts 0 to 6. The failure is logged and then rethrown with throw, which keeps
                // its stack trace.
                if (relayIndex < 0 || relayIndex > 6)
                    throw new ArgumentOutOfRangeException(string.Format("Invalid Relay Index:{0}.", relayIndex));
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "VerifySlotIndex"), "{0},{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Verify params.
        /// </summary>
        /// <param name="relayIndex">Relay index</param>
        /// <param name="guardLinkIndex">Relay guardlink index</param>
        /// <param name="deviceIndexes">Relay devices indexes</param>
        private void VerifyDeviceIndex(int relayIndex, int guardLinkIndex, params int[] deviceIndexes)
        {
            try
            {
                // Relays must be 1 to 6, guard links 1 to 12 and every given node 1 to 32; the
                // first value out of range throws.
                if (relayIndex < 1 || relayIndex > 6)
                    throw new ArgumentOutOfRangeException(string.Format("Invalid Relay Index:{0}.", relayIndex));

                if (guardLinkIndex < 1 || guardLinkIndex > 12)
                    throw new ArgumentOutOfRangeException(string.Format("Invalid Guard Link Index:{0}.", guardLinkIndex));

                foreach (int deviceSlotIndex in deviceIndexes)
                {
                    if (deviceSlotIndex < 1 || deviceSlotIndex > 32)
                        throw new ArgumentOutOfRangeException(string.Format("Invalid Device Index:{0}.", deviceSlotIndex));
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "VerifyDeviceIndex"), "{0},{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Verify slot indexes.
        /// </summary>
        /// <param name="original">The original.</param>
        /// <param name="target">The target.</param>
        private void VerifySlotIndexes(int original, int target)
        {
            try
            {
                // Both relay slots must be between 1 and 6.
                if (original < 1 || original > 6)
                    throw new ArgumentOutOfRangeException(string.Format("Invalid original Relay Index:{0}.", original));
                if (target < 1 || target > 6)
                    throw new ArgumentOutOfRangeException(string.Format("Invalid target Relay Index:{0}.", target));
            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "VerifySlotIndexes"), "{0},,{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reads the saved data.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="configObj"></param>
        private void ReadSavedData(string content, IConfigObject configObj=null)
        {
            // With no object given, the content is read into the configuration's object keyed
            // "00040065". The object read into becomes the cached pre-configuration object. Relays
            // is then replaced by UpdateRelays, which reads the configuration's "00040065" object.
            Log(LogType.Info, ObjectEx.ToString(this, "ReadSavedData"), "ReadSavedData, content={0}", content);

            if (configObj == null)
            {
                configObj = DeviceConfiguration.GetConfigObject("00040065");
            }

            PersistenceOperater.ReadSavedData(content, configObj, Revision);

            PreConfigDataObject = configObj;
            Relays = UpdateRelays();
        }

        /// <summary>
        /// Get relay id.
        /// </summary>
        /// <param name="relayIndex">Index of the relay.</param>
        /// <returns></returns>
        private DeviceType GetRelayId(int relayIndex)
        {
            // Slot numbers are 1-based but the array index is 0-based, so slot 1 reads
            // "00040065/DeviceId/ARRAY/0BYTE".
            return StringToDeviceType(DeviceConfiguration.GetConfigObject("00040065").GetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", relayIndex - 1)));
        }

        /// <summary>
        /// To the type of the device.
        /// </summary>
        /// <param name="relayId">The relay id.</param>
        /// <returns></returns>
        private static DeviceType StringToDeviceType(string relayId)
        {
            int relayIdArg;
            ConvertUtil.StringToNumber(relayId, out relayIdArg);
            // The parsed number is cast directly to DeviceType, so any integer becomes a
            // DeviceType value.
            return (DeviceType)relayIdArg;
        }
        /// <summary>
        /// Gives "name | " for a type name that is not blank, and an empty string otherwise.
        /// </summary>
        private static string CombineLog(string typeName)
        {
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                return typeName + " | ";
            }
            return string.Empty;
        }

        /// <summary>
        /// Creates a new configuration, drops the cached pre-configuration object and fills the
        /// configuration with the factory's objects for the current Revision. Errors are logged and
        /// swallowed, which can leave the configuration partly filled.
        /// </summary>
        private void InitDeviceConfiguration()
        {
            try
            {
                Log(LogType.Info, ObjectEx.ToString(this, "InitDeviceConfiguration"), DeviceMetaData.PsXmlPath);
                DeviceConfiguration = new Configurations.DeviceConfiguration();
                preConfigDataObject_ = null;
                
                // Add all config objects from revision
                foreach (IConfigObject obj in new ConfigObjectFactory().CreateConfigObjectByRevision(Revision))
                {
                    // Each object is stamped with the Revision enum value, cast to UInt16, as its
                    // MajorRev.
                    obj.MajorRev = (UInt16)Revision;
                    DeviceConfiguration.AddConfigObject(obj);
                }

            }
            catch (Exception ex)
            {
                Log(LogType.Error, ObjectEx.ToString(this, "InitDeviceConfiguration"), ex.Message);
            }
        }

        /// <summary>
        /// raise status changed event.
        /// </summary>
        private void OnStatusChanged()
        {
            // Raised with null arguments.
            if (StatusChanged != null)
            {
                StatusChanged(this, null);
            }
        }
        /// <summary>
        /// 还原时（from htap to other），
        /// Delete Relay
        /// </summary>
        private void DeleteRelayWithGuardLink()
        {
            // Called by the Connection setter when Connection becomes NONE.
            Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelayWithGuardLink"), "DeleteRelayWithGuardLink is called");
            if (Relays == null || Relays.Count == 0)
                return;
            Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelayWithGuardLink"), "DeleteRelayWithGuardLink is called2");
            // ToList takes a snapshot first, because SetRelay removes entries from Relays and
            // changing a Dictionary while it is being enumerated throws InvalidOperationException.
            // Each removal raises DataChanged.
            foreach (KeyValuePair<int, Relay> relay in Relays.Where(relay => relay.Value.RelayId == DeviceType.GUARD_LINK_INTERFACE).ToList())
            {
                Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelayWithGuardLink"), "DeleteRelayWithGuardLink Key={0}", relay.Key);
                Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelayWithGuardLink"), "DeleteRelayWithGuardLink RelayId={0}", relay.Value.RelayId);
                SetRelay(relay.Key, DeviceType.NONE);
            }
        }

        /// <summary>
        /// Follows the same pattern as DeleteRelayWithGuardLink, for SMART_HUB_INTERFACE relays.
        /// </summary>
        private void DeleteRelaySI()
        {
            Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelaySI"), "DeleteRelaySI is called");
            if (Relays == null || Relays.Count == 0)
                return;
            foreach (KeyValuePair<int, Relay> relay in Relays.Where(relay => relay.Value.RelayId == DeviceType.SMART_HUB_INTERFACE).ToList())
            {
                Log(LogType.Info, ObjectEx.ToString(this, "DeleteRelaySI"), "DeleteRelaySI Key={0}, RelayId={1}", relay.Key, relay.Value.RelayId);
                SetRelay(relay.Key, DeviceType.NONE);
            }
        }
        #endregion 

        #region private
        /// <summary>
        /// Series B only. Reads nodes 1 to 32 for one relay slot and one guard-link number, both
        /// 1-based, from the object keyed "00040065". Ids other than NONE are kept under their node
        /// numbers with catalog numbers for the current Connection. The result is empty when no
        /// node is present.
        /// </summary>
        private Dictionary<int, DeviceInfo> GetGuardLinkDeviceIds(int relayIndex, int guardLinkIndex)
        {
            Dictionary<int, DeviceInfo> diagnosticDeviceInfos = new Dictionary<int, DeviceInfo>();

            if (Revision != Series.B)
                return diagnosticDeviceInfos;

            for (int i = 0; i < 32; i++)
            {
                DeviceType deviceId = StringToDeviceType(DeviceConfiguration.GetConfigObject("00040065").GetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", Helper.CalculateFullNameIndex(relayIndex, guardLinkIndex, i + 1))));

                if (!deviceId.Equals(DeviceType.NONE))
                {
                    diagnosticDeviceInfos.Add(i + 1, new DeviceInfo(deviceId)
                    {
                        DeviceCatalogNum = DeviceDefinitionParser.GetCatalogNum(deviceId, Connection)
                    });
                }
            }
            return diagnosticDeviceInfos;
        }

        /// <summary>
        /// The sender is this instance; args is passed through and is null at every call in this
        /// class.
        /// </summary>
        private void OnDeviceDataChanged(EventArgs args)
        {
            if (DataChanged != null)
            {
                DataChanged(this, args);
            }
        }

        /// <summary>
        /// Raised with null arguments once hardware-added entries have been removed.
        /// </summary>
        private void OnUpdateDataBasedOnOnlineOffline()
        {
            if (UpdateDataBasedOnOnlineOffline != null)
            {
                UpdateDataBasedOnOnlineOffline(this, null);
            }
        }

        /// <summary>
        /// Get device catalog num
        /// </summary>
        /// <param name="guardLinkIndex"></param>
        /// <param name="deviceIndex"></param>
        /// <returns></returns>
        private string GetDeviceCatalogNum(int guardLinkIndex, int deviceIndex)
        {
            // Returns a resource text for NONE ids and for ids not allowed on a guard-link relay,
            // and the catalog number otherwise. The id comes from the configuration object keyed
            // "00040065", not from Relays.
            DeviceType deviceId = StringToDeviceType(DeviceConfiguration.GetConfigObject("00040065").GetValue(string.Format("00040065/DeviceId/ARRAY/{0}BYTE", Helper.CalculateFullNameIndex(guardLinkIndex, deviceIndex))));
            if (deviceId.Equals(DeviceType.NONE))
                return TELVEVIO.SWS.Device.Core.CommRes.ResourceManager.GetString(UnknownDeviceEnum.No_Device.ToString());

            if (!VerifyDeviceId(deviceId))
                return TELVEVIO.SWS.Device.Core.CommRes.ResourceManager.GetString(UnknownDeviceEnum.Unknow_Device.ToString());

            return DeviceDefinitionParser.GetCatalogNum(deviceId, Connection);
        }

        /// <summary>
        /// Relay counterpart of GetDeviceCatalogNum, using GetRelayId and
        /// DeviceDefinitionParser.VerifyRelayId for the current Connection.
        /// </summary>
        private string GetRelayCatalogNum(int relayIndex)
        {
            DeviceType deviceId = GetRelayId(relayIndex);
            if (deviceId.Equals(DeviceType.NONE))
                return TELVEVIO.SWS.Device.Core.CommRes.ResourceManager.GetString(UnknownDeviceEnum.No_Device.ToString());

            if (!DeviceDefinitionParser.VerifyRelayId(deviceId,Connection))
                return TELVEVIO.SWS.Device.Core.CommRes.ResourceManager.GetString(UnknownDeviceEnum.Unknow_Device.ToString());

            return DeviceDefinitionParser.GetCatalogNum(deviceId, Connection);
        }
        #endregion

        #endregion
    }
}
