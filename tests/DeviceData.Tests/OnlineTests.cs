/*
 * Runs DeviceData's online jobs against a device configuration that WriteDevice builds with
 * DeviceData itself and writes through the simulator to DeviceSimulator.SessionFilePath. Upload
 * reads a copy moved elsewhere, while Discover and going online read the session file or the path
 * set by SetTargetPath. GoOnline blocks until the first DiagnosticsDataChanged. Diagnostics keep
 * polling every RPIValue milliseconds while the test runs on, so tests can rewrite the device file
 * mid-session, must wait for the results, and most set Status back to Offline at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.DataManager.Simulator;
using Xunit;

namespace TELVEVIO.SWS.Device.DataManager.Tests
{
    /// <summary>
    /// Upload, discover and diagnostics against the device file that stands in for the device.
    /// </summary>
    public class OnlineTests : TestBase
    {
        /// <summary>
        /// Writes the device file: the guard link relay in slot 1 with devices 20, 21 and 22 on
        /// nodes 1 to 3 of its first link, relay 2 in slot 2 and relay 3 in slot 3. The input
        /// words of guard link 1 are given as status, diagnostic node mask, faulted node mask.
        /// </summary>
        private void WriteDevice(uint status = 0, uint diagnosticNodes = 0, uint faultedNodes = 0)
        {
            var device = NewData();
            AddRelay(device, 1, GuardLinkRelay);
            AddRelay(device, 2, 2);
            AddRelay(device, 3, 3);
            AddDevice(device, 1, 1, 1, 20);
            AddDevice(device, 1, 1, 2, 21);
            AddDevice(device, 1, 1, 3, 22);
            // Guard link k's input takes three UDINT elements starting at index 3(k-1), so link 1
            // uses elements 0 to 2.
            var input = device.DeviceConfiguration.GetConfigObject("00040068");
            input.SetValue("00040068/Data/ARRAY/0UDINT", status.ToString());
            input.SetValue("00040068/Data/ARRAY/1UDINT", diagnosticNodes.ToString());
            input.SetValue("00040068/Data/ARRAY/2UDINT", faultedNodes.ToString());
            // This writes the session file that Discover and going online read.
            device.Simulator.WriteToSimulator();
        }

        /// <summary>
        /// Moves the device file from the simulator's session file to the path returned.
        /// </summary>
        private static string MoveDeviceFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "device.xml");
            // Deleting the session file after the copy leaves the moved copy as the only device
            // file, so Upload has to read the path it is given.
            File.Copy(DeviceSimulator.SessionFilePath, path, true);
            File.Delete(DeviceSimulator.SessionFilePath);
            return path;
        }

        /// <summary>
        /// The configured relays: the guard link relay in slot 1 with devices 20 and 21 on its
        /// first link, relay 1 in slot 2. With a device on node 1 of the second link too, unless
        /// the device file's input is to match.
        /// </summary>
        private DeviceData GoOnline(bool deviceOnSecondLink = true)
        {
            var data = NewConfiguredData();
            if (deviceOnSecondLink)
            {
                // The device file holds nothing on link 2, so device 20 on node 1 comes out as a
                // mismatch once online.
                AddDevice(data, 1, 2, 1, 20);
            }

            GoOnline(data);
            return data;
        }

        /// <summary>
        /// Goes online and waits for the first diagnostics, which follow the comparison with the
        /// device's configuration.
        /// </summary>
        private static void GoOnline(DeviceData data)
        {
            var diagnosed = new ManualResetEventSlim();
            // Subscribed before Status changes, so the first event cannot fire unseen.
            data.DiagnosticsDataChanged += (s, e) => diagnosed.Set();
            data.RPIValue = 20;
            data.Status = Status.Online;
            // Wait returns false after 10 seconds without diagnostics, which fails the test.
            Assert.True(diagnosed.Wait(10000));
        }

        [Fact]
        public void UploadReadsTheDeviceConfiguration()
        {
            WriteDevice();
            string path = MoveDeviceFile();
            var data = NewData();
            bool changed = false;
            data.DataChanged += (s, e) => changed = true;

            // Upload fills slot 2 with the device's relay 2, brings its catalog number SR-200 with
            // it, and raises DataChanged.
            Assert.True(data.Upload(path));

            Assert.Equal(new[] { GuardLinkRelay, 2, 3 }, data.GetSortedRelayIds());
            Assert.Equal(new[] { 20, 21, 22 }, DeviceIds(data, 1, 0));
            Assert.Equal("SR-200", data.Relays[2].CatalogNum);
            Assert.True(changed);
        }

        [Fact]
        public void DiscoverReadsTheSessionFile()
        {
            WriteDevice();
            var data = NewData();

            // Without a path, Discover reads the session file that WriteDevice left.
            Assert.True(data.Discover());

            Assert.Equal(new[] { GuardLinkRelay, 2, 3 }, data.GetSortedRelayIds());
            Assert.Equal(new[] { 20, 21, 22 }, DeviceIds(data, 1, 0));
        }

        [Fact]
        public void UploadAndDiscoverFailWithoutADeviceFile()
        {
            var data = NewConfiguredData();

            Assert.False(data.Upload());
            Assert.False(data.Discover());

            Assert.Equal(new[] { GuardLinkRelay, 1 }, data.GetSortedRelayIds());
            Assert.Equal(new[] { 20, 21 }, DeviceIds(data, 1, 0));
        }

        [Fact]
        public void OnlineDiagnosticsFlagWhatDiffersFromTheDevice()
        {
            // Faulted mask 2 sets bit 1, which marks node 2 of link 1; the device also has relay 2
            // in slot 2, relay 3 in slot 3 and device 22 on node 3.
            WriteDevice(status: 4, faultedNodes: 2);
            var data = GoOnline();
            bool isIdMismatched;
            string catalog;

            // Configured relay 1 in slot 2 meets relay 2 on the device, so it gets a warning, an
            // id mismatch and the device's catalog number.
            Assert.True(data.Relays[2].IsWarning);
            data.GetMismatch(2, 0, 0, out isIdMismatched, out catalog);
            Assert.True(isIdMismatched);
            Assert.Equal("SR-200", catalog);

            // Slot 3 is empty in the configuration, so the device's relay 3 is added from the
            // machine.
            Assert.True(data.Relays[3].IsAddedFromMachine);
            Assert.Equal(3, (int)data.Relays[3].RelayId);
            data.GetMismatch(3, 0, 0, out isIdMismatched, out catalog);
            Assert.Equal("SR-300", catalog);

            Assert.True(data.Relays[1].GuardLinks[0][3].IsAddedFromMachine);
            data.GetMismatch(1, 1, 3, out isIdMismatched, out catalog);
            Assert.Equal("ES-22", catalog);

            // Configured device 20 on node 1 of link 2 has no device opposite it, so its catalog
            // text reads No Device.
            Assert.True(data.Relays[1].GuardLinks[1][1].IsDeviceIdMismatched);
            data.GetMismatch(1, 2, 1, out isIdMismatched, out catalog);
            Assert.True(isIdMismatched);
            Assert.Equal("No Device", catalog);

            // The matching guard link relay and its node 1 device carry no warning.
            Assert.False(data.Relays[1].IsWarning);
            Assert.False(data.Relays[1].GuardLinks[0][1].IsWarning);
            data.GetMismatch(1, 1, 1, out isIdMismatched, out catalog);
            Assert.False(isIdMismatched);
            data.Status = Status.Offline;
        }

        [Fact]
        public void TheComparisonAloneRaisesDiagnosticsDataChangedForAMismatchedRelay()
        {
            var device = NewConfiguredData();
            AddRelay(device, 2, 2);
            device.Simulator.WriteToSimulator();
            var data = NewConfiguredData();
            data.DiagnosticsDataChanged += (s, e) => { lock (Log) Log.Add("DiagnosticsDataChanged"); };

            GoOnline(data);
            data.Status = Status.Offline;

            // The first packet is the device's configuration; the second, its input, raises the
            // event whatever changed.
            Predicate<string> isPacket = l => l.EndsWith("OnlineSession_DiagnosticDataChanged is called");
            // The second packet line is searched for after the first; if there is none, FindIndex
            // gives -1, Take(-1) is empty and the assertion fails, so the event has to precede the
            // input packet.
            int inputPacket = Log.FindIndex(Log.FindIndex(isPacket) + 1, isPacket);
            Assert.Contains("DiagnosticsDataChanged", Log.Take(inputPacket));
        }

        [Fact]
        public void AConfiguredGuardLinkRelayMissingOnTheDeviceStillLetsTheDeviceOnlyRelaysIn()
        {
            var device = NewData();
            AddRelay(device, 1, 1);
            AddRelay(device, 2, 2);
            AddRelay(device, 3, 3);
            device.Simulator.WriteToSimulator();
            var data = NewData();
            AddRelay(data, 1, 1);
            // A guard link relay sits in slot 4, where the device has nothing, while slot 3 exists
            // only on the device.
            AddRelay(data, 4, GuardLinkRelay);

            GoOnline(data);

            // The missing guard link relay is flagged, and the device's slot 3 relay is still
            // added.
            Assert.True(data.Relays[4].IsRelayIdMismatched);
            Assert.True(data.Relays[3].IsAddedFromMachine);
            data.Status = Status.Offline;
        }

        [Fact]
        public void ADiagnosticNodeMovesTheWarningAndRaisesDiagnosticsDataChanged()
        {
            WriteDevice(status: 4, faultedNodes: 2);
            var data = GoOnline();
            int changes = 0;
            data.DiagnosticsDataChanged += (s, e) => changes++;

            // Rewriting the file mid-session: diagnostic mask 1 marks node 1 in place of faulted
            // mask 2, which marked node 2.
            WriteDevice(status: 2, diagnosticNodes: 1);

            // WaitFor lets a later poll pick up the rewritten file.
            WaitFor(() => data.Relays[1].GuardLinks[0][1].IsWarning);
            Assert.False(data.Relays[1].GuardLinks[0][2].IsWarning);
            Assert.True(changes > 0);
            data.Status = Status.Offline;
        }

        [Fact]
        public void GuardLinkInputIsReadForTheLinkAsked()
        {
            var data = NewConfiguredData();
            // Set directly on the object, with no session running.
            var input = data.DeviceConfiguration.GetConfigObject("00040068");
            // Guard link 1: active; guard link 2: diagnostic node 4; guard link 3: active.
            input.SetValue("00040068/Data/ARRAY/0UDINT", "1");
            input.SetValue("00040068/Data/ARRAY/3UDINT", "2");
            input.SetValue("00040068/Data/ARRAY/4UDINT", "8");
            input.SetValue("00040068/Data/ARRAY/6UDINT", "1");

            Assert.True(data.IsGuardLinkActive(1));
            Assert.False(data.IsGuardLinkActive(2));
            Assert.True(data.IsGuardLinkActive(3));
            // Link 5's status element is zero, so the link is inactive; link 13 lies beyond the
            // twelve guard links.
            Assert.False(data.IsGuardLinkActive(5));
            Assert.False(data.IsGuardLinkActive(13));
            // Elements 3 to 5 come back as link 2's InputTags, and its diagnostic mask 8, which
            // marks node 4, makes DiagnosticActive 1.
            Assert.Equal(new uint[] { 2, 8, 0 }, data.GetGuardLinkInputValue(2).Value.InputTags);
            Assert.Equal(1, data.GetGuardLinkInputValue(2).Value.DiagnosticActive);
            Assert.Null(data.GetGuardLinkInputValue(13));
            // Fresh Series A data gives no guard link input.
            Assert.Null(NewData(Series.A).GetGuardLinkInputValue(1));
        }

        [Fact]
        public void GoingOfflineRemovesWhatCameFromTheDeviceAndClearsTheFlags()
        {
            WriteDevice(status: 4, faultedNodes: 2);
            var data = GoOnline();
            bool wentOffline = false, updated = false;
            data.GoOfflineEvent += (s, e) => wentOffline = true;
            data.UpdateDataBasedOnOnlineOffline += (s, e) => updated = true;

            // Going offline removes relay 3 and device 22, which came from the device, clears the
            // warning and mismatch flags, and raises GoOfflineEvent and
            // UpdateDataBasedOnOnlineOffline.
            data.Status = Status.Offline;

            Assert.Equal(new[] { 1, 2 }, data.Relays.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 20, 21 }, DeviceIds(data, 1, 0));
            Assert.False(data.Relays[2].IsWarning || data.Relays[2].IsRelayIdMismatched);
            Assert.DoesNotContain(data.Relays[1].GuardLinks.SelectMany(g => g.Value.Values), d => d.IsWarning || d.IsDeviceIdMismatched);
            Assert.True(wentOffline);
            Assert.True(updated);
        }

        [Fact]
        public void DisConnectAndDeleteOnlineRelayOrDeviceCleanUpToo()
        {
            WriteDevice();
            // Without the link 2 device, only relay 2 in slot 2 mismatches, and slot 3 is added.
            var data = GoOnline(false);
            bool wentOffline = false;
            data.GoOfflineEvent += (s, e) => wentOffline = true;

            // This drops what came from the device and clears the mismatch, but does not go
            // offline.
            data.DeleteOnlineRelayOrDevice();
            Assert.DoesNotContain(3, data.Relays.Keys);
            Assert.False(data.Relays[2].IsRelayIdMismatched);
            Assert.False(wentOffline);

            // DisConnect raises GoOfflineEvent yet leaves Status at Online.
            data.DisConnect();
            Assert.True(wentOffline);
            Assert.Equal(Status.Online, data.Status);
        }

        [Fact]
        public void GoingOnlineWithoutADeviceFileStartsNoDiagnostics()
        {
            var data = NewConfiguredData();
            bool changed = false;
            data.DiagnosticsDataChanged += (s, e) => changed = true;

            // Without a device file the upload of the configuration object fails and is logged by
            // OnlineSession, so no diagnostics start and the relays stay as configured.
            data.Status = Status.Online;

            Assert.False(changed);
            Assert.Equal(new[] { GuardLinkRelay, 1 }, data.GetSortedRelayIds());
            Assert.Contains(Log, l => l.StartsWith("Error OnlineSession.UploadCIPObject"));
            data.Status = Status.Offline;
        }

        [Fact]
        public void SessionSettingsReachTheSession()
        {
            WriteDevice();
            string path = MoveDeviceFile();
            var data = NewConfiguredData();

            // Online reads go to the moved file through this path, so no Error line appears.
            data.SetTargetPath(path);
            Assert.True(data.SetLinxEdition(LinxType.Gateway));
            // The session's log line, checked below, shows that the call reached the session.
            data.SetTargetCipPath(1, 2, 3, 2, new byte[] { 1, 5 });
            int polls = 0;
            data.DiagnosticsDataChanged += (s, e) => polls++;
            GoOnline(data);
            // One second at a 20 ms period leaves room for many polls, so five is a loose lower
            // bound.
            Thread.Sleep(1000);
            data.Status = Status.Offline;

            Assert.True(polls >= 5, "polls every RPIValue ms: " + polls);
            Assert.Contains(Log, l => l.EndsWith("SetTargetCipPath: baPath=5"));
            Assert.DoesNotContain(Log, l => l.StartsWith("Error"));
        }
    }
}
