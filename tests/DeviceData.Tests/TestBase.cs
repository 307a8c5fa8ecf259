using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.DataManager;
using TELVEVIO.SWS.Device.DataManager.Simulator;
using Xunit;

// The simulator's session file is one file for every DeviceData, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELVEVIO.SWS.Device.DataManager.Tests
{
    /// <summary>
    /// Builds device data as the host does and records what it logs. Catalog ids of
    /// DeviceMetaData.xml: relays 1, 2, 3, 5 (guard link interface) and 6 (smart hub); devices
    /// 20, 21 and 22 on relay 5.
    /// </summary>
    public abstract class TestBase
    {
        protected const int GuardLinkRelay = 5;
        protected const int SmartHubRelay = 6;
        protected readonly List<string> Log = new List<string>();

        protected TestBase()
        {
            // The host's install makes the session file's folder.
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceSimulator.SessionFilePath));
            File.Delete(DeviceSimulator.SessionFilePath);
        }

        protected DeviceData NewData(Series revision = Series.B, ConnectionAttr connection = ConnectionAttr.GUARD_LINK_INTERFACE, string content = null)
        {
            return content == null
                ? new DeviceData(revision, connection, Logger)
                : new DeviceData(revision, connection, content, Logger);
        }

        /// <summary>
        /// A guard link relay in slot 1 with devices 20 and 21 on nodes 1 and 2 of its first
        /// link, and relay 1 in slot 2.
        /// </summary>
        protected DeviceData NewConfiguredData()
        {
            var data = NewData();
            AddRelay(data, 1, GuardLinkRelay);
            AddRelay(data, 2, 1);
            AddDevice(data, 1, 1, 1, 20);
            AddDevice(data, 1, 1, 2, 21);
            return data;
        }

        protected static void AddRelay(DeviceData data, int slot, int relayId)
        {
            data.TreeItemAdded(new SlotNumber { RelaySlot = slot, DeviceId = relayId });
        }

        protected static void AddDevice(DeviceData data, int slot, int guardLinkIndex, int node, int deviceId)
        {
            data.TreeItemAdded(new SlotNumber { RelaySlot = slot, GuardLinkIndex = guardLinkIndex, DeviceNode = node, DeviceId = deviceId });
        }

        protected static int[] DeviceIds(DeviceData data, int slot, int guardLinkKey)
        {
            return data.Relays[slot].GuardLinks[guardLinkKey].OrderBy(d => d.Key).Select(d => (int)d.Value.DeviceId).ToArray();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            Assert.True(condition());
        }

        private int Logger(LogType type, string message)
        {
            lock (Log)
            {
                Log.Add(type + " " + message);
            }

            return 0;
        }
    }
}
