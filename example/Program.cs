using System;
using System.IO;
using System.Linq;
using System.Threading;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.DataManager;
using TELVEVIO.SWS.Device.DataManager.Simulator;

namespace Example
{
    /// <summary>
    /// Does the host program's part: configures relays and guard link devices, saves and opens
    /// the configuration, writes the simulator session file and goes online against it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Info lines are many; the logger prints the errors.
            Func<LogType, string, int> logger = (type, message) =>
            {
                if (type != LogType.Info)
                {
                    Console.WriteLine("  [{0}] {1}", type, message);
                }

                return 0;
            };

            var data = new DeviceData(Series.B, ConnectionAttr.GUARD_LINK_INTERFACE, logger);
            Console.WriteLine("Relay menu:");
            foreach (var item in data.GetAvailableRelaysForMenu())
            {
                Console.WriteLine("  {0,2}: {1}", (int)item.Key, item.Value);
            }

            Console.WriteLine("Device menu:");
            foreach (var item in data.GetAvailableDevicesForMenu())
            {
                Console.WriteLine("  {0,2}: {1}", (int)item.Key, item.Value);
            }

            Console.WriteLine("Adding the guard link relay (5) to slot 1, relay 1 to slot 2, devices 20 and 21 to nodes 1 and 2 of guard link 1");
            data.TreeItemAdded(new SlotNumber { RelaySlot = 1, DeviceId = 5 });
            data.TreeItemAdded(new SlotNumber { RelaySlot = 2, DeviceId = 1 });
            data.TreeItemAdded(new SlotNumber { RelaySlot = 1, GuardLinkIndex = 1, DeviceNode = 1, DeviceId = 20 });
            data.TreeItemAdded(new SlotNumber { RelaySlot = 1, GuardLinkIndex = 1, DeviceNode = 2, DeviceId = 21 });
            Console.WriteLine("Relay catalog numbers: {0}", string.Join(", ", data.GetRelayCatalogNums()));
            Console.WriteLine("Catalog number of an unknown device: {0}", data.GetCatalogNum(DeviceType.UnknownDevice));
            Console.WriteLine("No empty slots: {0}, guard link relays from slot 1: {1}", data.EmptySlotValidation(), data.IsDGConsecutiveAndFromBeginning());

            string content = data.Save();
            Console.WriteLine("Saved: {0}", content);
            var opened = new DeviceData(Series.B, ConnectionAttr.GUARD_LINK_INTERFACE, content, logger);
            Console.WriteLine("Opened again ({0}):", opened.Mode);
            PrintRelays(opened);

            // The host's install makes the session file's folder.
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceSimulator.SessionFilePath));
            opened.Simulator.WriteToSimulator();
            Console.WriteLine("Wrote the simulator session file {0}", DeviceSimulator.SessionFilePath);

            Console.WriteLine("Changing slot 2 to relay 2 and removing the device on node 2, then going online against the session file");
            opened.TreeItemAdded(new SlotNumber { RelaySlot = 2, DeviceId = 2 });
            opened.TreeItemDeleted(new SlotNumber { RelaySlot = 1, GuardLinkIndex = 1, DeviceNode = 2, DeviceId = 21 });
            var diagnosed = new ManualResetEventSlim();
            opened.DiagnosticsDataChanged += (s, e) => diagnosed.Set();
            opened.RPIValue = 100;
            opened.Status = Status.Online;
            Console.WriteLine("Diagnostics data changed: {0}", diagnosed.Wait(5000));
            PrintRelays(opened);
            bool isIdMismatched;
            string catalog;
            opened.GetMismatch(2, 0, 0, out isIdMismatched, out catalog);
            Console.WriteLine("Mismatch in slot 2: {0}, on the device: {1}", isIdMismatched, catalog);

            opened.Status = Status.Offline;
            Console.WriteLine("Offline:");
            PrintRelays(opened);
        }

        private static void PrintRelays(DeviceData data)
        {
            foreach (var relay in data.Relays.OrderBy(r => r.Key))
            {
                Console.WriteLine("  slot {0}: {1} {2}{3}", relay.Key, (int)relay.Value.RelayId, relay.Value.CatalogNum, Flags(relay.Value.IsWarning, relay.Value.IsRelayIdMismatched, relay.Value.IsAddedFromMachine));
                foreach (var link in relay.Value.GuardLinks)
                {
                    foreach (var device in link.Value.OrderBy(d => d.Key))
                    {
                        Console.WriteLine("    guard link {0} node {1}: {2} {3}{4}", link.Key + 1, device.Key, (int)device.Value.DeviceId, device.Value.DeviceCatalogNum, Flags(device.Value.IsWarning, device.Value.IsDeviceIdMismatched, device.Value.IsAddedFromMachine));
                    }
                }
            }
        }

        private static string Flags(bool isWarning, bool isMismatched, bool isAddedFromMachine)
        {
            return (isWarning ? " [warning]" : string.Empty) + (isMismatched ? " [mismatched]" : string.Empty) + (isAddedFromMachine ? " [from the device]" : string.Empty);
        }
    }
}
