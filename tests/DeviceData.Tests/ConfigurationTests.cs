/*
 * Checks DeviceData's offline jobs through TestBase helpers: NewData builds an instance of a given
 * series, connection or saved text, NewConfiguredData builds one whose Save gives SavedText, and
 * AddRelay, AddDevice and DeviceIds edit and read it. Guard link indexes and nodes are passed
 * counting from 1, while GuardLinks is keyed from 0, so AddDevice(data, 1, 1, 2, 22) lands in
 * Relays[1].GuardLinks[0][2].
 */
using System;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Enum;
using Xunit;

namespace TELVEVIO.SWS.Device.DataManager.Tests
{
    /// <summary>
    /// The offline jobs: configuring, saving, opening and querying.
    /// </summary>
    public class ConfigurationTests : TestBase
    {
        /// <summary>
        /// Save's text for the configured data: one element per occupied slot with its relay id,
        /// and one per guard link holding devices, listing their ids comma-separated in node order;
        /// a guard link without devices writes no element.
        /// </summary>
        private const string SavedText = "<Slot_1_Device_ID>5</Slot_1_Device_ID><Slot_2_Device_ID>1</Slot_2_Device_ID><GuardLink_1>20,21</GuardLink_1>";

        [Fact]
        public void NewConfigurationHoldsTheObjectsOfItsRevision()
        {
            var data = NewData();

            Assert.Equal(InitializedMode.FromNothing, data.Mode);
            Assert.Empty(data.Relays);
            Assert.Equal(new[] { "00040065", "00040064", "00040068" }, data.DeviceConfiguration.Select(o => o.Key));
            // Major revision 2 is Series.B's value, so NewData without a series builds revision B.
            Assert.All(data.DeviceConfiguration, o => Assert.Equal(2, o.MajorRev));
            // Same instance, so a value written through either reference shows in both.
            Assert.Same(data.DeviceConfiguration.GetConfigObject("00040065"), data.PreConfigDataObject);
        }

        [Fact]
        public void SaveWritesSlotsAndGuardLinksAndOpeningTheTextGivesThemBack()
        {
            string content = NewConfiguredData().Save();
            Assert.Equal(SavedText, content);

            // Opening saved text as content sets Mode to FromSavedData.
            var opened = NewData(content: content);

            Assert.Equal(InitializedMode.FromSavedData, opened.Mode);
            Assert.Equal(new[] { GuardLinkRelay, 1 }, opened.GetSortedRelayIds());
            Assert.Equal(new[] { 20, 21 }, DeviceIds(opened, 1, 0));
            // The text holds ids only, so DS-20 is looked up from device id 20.
            Assert.Equal("DS-20", opened.Relays[1].GuardLinks[0][1].DeviceCatalogNum);
        }

        [Fact]
        public void ReloadDataToSeriesAKeepsTheRelaysWithoutDevices()
        {
            var data = NewConfiguredData();
            data.Save();

            // Reloading as Series A keeps both relays but drops devices 20 and 21, so Save writes
            // no GuardLink element.
            data.ReloadData((int)Series.A, (int)ConnectionAttr.GUARD_LINK_INTERFACE);

            Assert.Equal(Series.A, data.Revision);
            Assert.Equal(new[] { GuardLinkRelay, 1 }, data.GetSortedRelayIds());
            Assert.Empty(data.Relays[1].GuardLinks.SelectMany(g => g.Value));
            Assert.Equal("<Slot_1_Device_ID>5</Slot_1_Device_ID><Slot_2_Device_ID>1</Slot_2_Device_ID>", data.Save());
        }

        [Fact]
        public void TreeItemAddedSetsRelaysAndDevicesWithTheirCatalogNumbers()
        {
            var data = NewConfiguredData();
            // Adding relay id 3 to slot 2 replaces relay 1 there, and SR-300 comes with it.
            AddRelay(data, 2, 3);
            // Adding 22 on node 2 replaces device 21, leaving ids 20 and 22.
            AddDevice(data, 1, 1, 2, 22);

            Assert.Equal("GL-500", data.Relays[1].CatalogNum);
            Assert.Equal(3, (int)data.Relays[2].RelayId);
            Assert.Equal("SR-300", data.Relays[2].CatalogNum);
            Assert.Equal(new[] { 20, 22 }, DeviceIds(data, 1, 0));
            Assert.Equal("ES-22", data.Relays[1].GuardLinks[0][2].DeviceCatalogNum);
        }

        [Fact]
        public void TreeItemAddedRefusesWhatTheCatalogLacks()
        {
            var data = NewConfiguredData();

            Assert.Throws<ArgumentException>(() => AddRelay(data, 3, 4));
            // xUnit's Throws<Exception> demands exactly Exception, not a subclass; this device
            // goes to link 3 of slot 2, whose relay id 1 is not the guard link relay.
            Assert.Throws<Exception>(() => AddDevice(data, 2, 3, 1, 20));
            // Device id 99 has no catalog entry.
            Assert.Throws<Exception>(() => AddDevice(data, 1, 1, 3, 99));
            // A guard link has nodes 1 to 32 only, and this case throws the narrower
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => AddDevice(data, 1, 1, 33, 20));
            Assert.Throws<Exception>(() => AddDevice(NewData(Series.A), 1, 1, 1, 20));
            // The refused adds left the relays unchanged.
            Assert.Equal(new[] { GuardLinkRelay, 1 }, data.GetSortedRelayIds());
        }

        [Fact]
        public void TreeItemDeletedRemovesRelayOrDevice()
        {
            var data = NewConfiguredData();
            bool changed = false;
            data.DataChanged += (s, e) => changed = true;

            // A nonzero GuardLinkIndex addresses a device, here node 1 of link 1; GuardLinkIndex
            // 0, as in the next call, addresses the relay itself.
            data.TreeItemDeleted(new SlotNumber { RelaySlot = 1, GuardLinkIndex = 1, DeviceNode = 1, DeviceId = 20 });
            data.TreeItemDeleted(new SlotNumber { RelaySlot = 2, DeviceId = 1 });

            Assert.Equal(new[] { 21 }, DeviceIds(data, 1, 0));
            Assert.Equal(new[] { 1 }, data.Relays.Keys);
            Assert.True(changed);
        }

        [Fact]
        public void ChangeSlotMovesRelayOrDeviceAndFreeSlotsFollow()
        {
            var data = NewConfiguredData();

            // ChangeSlot takes slot, guard link index, node and target: with link 0 the target is
            // a slot, so relay 1 moves from slot 2 to slot 4, while with link 1 device 20 moves
            // from node 1 to node 5.
            data.ChangeSlot(2, 0, 0, 4);
            data.ChangeSlot(1, 1, 1, 5);
            // Its own slot or node is offered too; moving there keeps the relay or device.
            data.ChangeSlot(4, 0, 0, 4);
            data.ChangeSlot(1, 1, 5, 5);

            Assert.Equal(new[] { 1, 4 }, data.Relays.Keys.OrderBy(k => k));
            // Free slots of 1..6 besides 1 and 4; passing 4, the occupied slot in question, adds
            // that slot back.
            Assert.Equal(new[] { 2, 3, 5, 6 }, data.GetAvailableSlots(0));
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, data.GetAvailableSlots(4));
            Assert.Equal(new[] { 2, 5 }, data.Relays[1].GuardLinks[0].Keys.OrderBy(k => k));
            // Asked for node 2 of link 1, every node counts as free except occupied node 5, and
            // node 2 is included.
            int[] freeNodes = data.GetAvailableDeviceSlots(1, 1, 2);
            Assert.Equal(Enumerable.Range(1, 32).Where(n => n != 5), freeNodes);
            Assert.Equal(32, data.GetAvailableDeviceSlots(1, 2, 1).Length);
            // Slot 3 holds no relay, so the result is null rather than a list.
            Assert.Null(data.GetAvailableDeviceSlots(3, 5, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => data.ChangeSlot(1, 0, 0, 7));
        }

        [Fact]
        public void MenusListTheEnabledCatalogEntriesOfTheConnection()
        {
            var data = NewData();

            var relays = data.GetAvailableRelaysForMenu();
            // The guard link connection adds the guard link and smart hub relays to relays 1 to 3.
            Assert.Equal(new[] { 1, 2, 3, GuardLinkRelay, SmartHubRelay }, relays.Keys.Select(k => (int)k));
            Assert.Equal(string.Format("{0,-10} \t {1, -10}", "Guard Link Relay", "GL-500"), relays[DeviceType.GUARD_LINK_INTERFACE]);
            Assert.Equal(new[] { 20, 21, 22 }, data.GetAvailableDevicesForMenu().Keys.Select(k => (int)k));
            Assert.Equal(new[] { 1, 2, 3 }, NewData(connection: ConnectionAttr.NONE).GetAvailableRelaysForMenu().Keys.Select(k => (int)k));
        }

        [Fact]
        public void CatalogNumbersComeFromTheCatalogOrAPlaceholder()
        {
            var data = NewConfiguredData();

            Assert.Equal(new[] { "GL-500", "SR-100" }, data.GetRelayCatalogNums());
            Assert.Equal("LC-21", data.GetCatalogNum((DeviceType)21));
            // Both placeholder ids give the CommRes text instead of a catalog entry.
            Assert.Equal("Unknown Device", data.GetCatalogNum(DeviceType.UnknownDevice));
            Assert.Equal("Unknown Device", data.GetCatalogNum(DeviceType.HmiDevice));
            Assert.Equal(string.Empty, data.GetCatalogNum((DeviceType)99));
            // Catalog entries belong to a connection, so under NONE or the undefined value 2 there
            // is no entry for the guard link relay.
            Assert.Equal(string.Empty, data.GetCatalogNum(DeviceType.GUARD_LINK_INTERFACE, ConnectionAttr.NONE));
            Assert.Equal(string.Empty, data.GetCatalogNum(DeviceType.GUARD_LINK_INTERFACE, (ConnectionAttr)2));
        }

        [Fact]
        public void QueriesReadRelaysAndGuardLinks()
        {
            var data = NewConfiguredData();

            // GetDeviceType takes slot, link and node; link 0 reads the relay.
            Assert.Equal(DeviceType.GUARD_LINK_INTERFACE, data.GetDeviceType(1, 0, 0));
            Assert.Equal((DeviceType)21, data.GetDeviceType(1, 1, 2));
            Assert.Equal(DeviceType.NONE, data.GetDeviceType(1, 2, 1));
            Assert.Equal(DeviceType.NONE, data.GetDeviceType(3, 0, 0));
            // One device count per guard link of slot 1; fresh Series A data gives an empty list.
            Assert.Equal(new[] { 2, 0 }, data.GetGuardLinkSizes(1));
            Assert.Empty(NewData(Series.A).GetGuardLinkSizes(1));
            Assert.Equal(new[] { GuardLinkRelay, 1 }, data.GetSortedRelayIds());
        }

        [Fact]
        public void ValidationFindsGapsAndUnknownIds()
        {
            var data = NewConfiguredData();
            Assert.True(data.EmptySlotValidation());
            Assert.True(data.IsDGConsecutiveAndFromBeginning());

            // Filling node 2 while node 1 of link 2 stays empty leaves a gap.
            AddDevice(data, 1, 2, 2, 20);
            Assert.False(data.EmptySlotValidation());
            data.TreeItemDeleted(new SlotNumber { RelaySlot = 1, GuardLinkIndex = 2, DeviceNode = 2, DeviceId = 20 });

            // Slot 2 is left empty between slots 1 and 3.
            data.ChangeSlot(2, 0, 0, 3);
            Assert.False(data.EmptySlotValidation());
            // Slots 2 and 3 are now consecutive, but slot 1 is empty.
            data.ChangeSlot(1, 0, 0, 2);
            Assert.False(data.IsDGConsecutiveAndFromBeginning());

            // Ids are checked against the catalog: 6 and 22 are listed there, while 4 and 23 are
            // not.
            Assert.True(data.VerifyRelayId(DeviceType.SMART_HUB_INTERFACE));
            Assert.False(data.VerifyRelayId((DeviceType)4));
            Assert.True(data.VerifyDeviceId((DeviceType)22));
            Assert.False(data.VerifyDeviceId((DeviceType)23));
        }

        [Fact]
        public void GetConfigDataGivesTheHeaderAndTheSavedBytes()
        {
            var data = NewConfiguredData();
            AddDevice(data, 1, 2, 1, 22);
            // GetConfigData reads the saved bytes, so Save comes first.
            data.Save();

            // The expected data is a 390-byte buffer: relay ids in bytes 0 and 1 by slot, link 1's
            // devices at Helper's index, and device 22 of link 2, node 1 at byte 38.
            var bytes = new byte[390];
            bytes[0] = GuardLinkRelay;
            bytes[1] = 1;
            bytes[Helper.CalculateFullNameIndex(1, 1, 1)] = 20;
            bytes[Helper.CalculateFullNameIndex(1, 1, 2)] = 21;
            bytes[38] = 22;
            // The fixed header bytes come first, and all bytes are written as spaced hex inside a
            // Data element.
            Assert.Equal("<Data>8A 01 00 00 65 00 00 00 " + string.Join(" ", bytes.Select(b => b.ToString("X2"))) + "</Data>", data.GetConfigData());
        }

        [Fact]
        public void ConnectionNoneDropsGuardLinkAndSmartHubRelays()
        {
            var data = NewConfiguredData();
            AddRelay(data, 3, SmartHubRelay);
            bool changed = false;
            data.DataChanged += (s, e) => changed = true;

            // NONE drops slot 1's guard link relay and slot 3's smart hub relay, raises
            // DataChanged and switches the online input object to 00040064.
            data.Connection = ConnectionAttr.NONE;

            Assert.Equal(new[] { 2 }, data.Relays.Keys);
            Assert.True(changed);
            Assert.Equal("00040064", data.ActiveInputObjectKey);
        }

        [Fact]
        public void RevisionChangeRebuildsTheObjects()
        {
            var data = NewConfiguredData();
            var before = data.DeviceConfiguration;

            data.Revision = Series.A;

            Assert.NotSame(before, data.DeviceConfiguration);
            Assert.All(data.DeviceConfiguration, o => Assert.Equal(1, o.MajorRev));
            // The rebuilt pre-config object still carries slot 1's relay id 5 in element 0.
            Assert.Equal("5", data.PreConfigDataObject.GetValue("00040065/DeviceId/ARRAY/0BYTE"));
            Assert.Equal("0", data.PreConfigDataObject.GetValue("00040065/DeviceId/ARRAY/6BYTE"));
        }

        [Fact]
        public void TreeItemSelectionChangedRaisesDeviceSelectionChanged()
        {
            var data = NewConfiguredData();
            var slot = new SlotNumber { RelaySlot = 1, GuardLinkIndex = 1, DeviceNode = 2, DeviceId = 21 };
            SlotNumber selected = null;
            data.DeviceSelectionChanged += (s, e) => selected = e.SlotNumber;

            data.TreeItemSelectionChanged(slot);

            // The event hands on the very instance selected.
            Assert.Same(slot, selected);
        }
    }
}
