using System;

namespace TELVEVIO.SWS.Device.Core.Def
{
    /// <summary>
    /// Position of a tree item: relay slot (1..6), guard link index (1..12, 0 for the relay
    /// itself), device node (1..32) and the relay or device id.
    /// </summary>
    public class SlotNumber
    {
        public int RelaySlot { get; set; }

        public int GuardLinkIndex { get; set; }

        public int DeviceNode { get; set; }

        public int DeviceId { get; set; }
    }

    /// <summary>
    /// Arguments of a tree item selection.
    /// </summary>
    public class TreeItemSelectedEventArgs : EventArgs
    {
        public TreeItemSelectedEventArgs(SlotNumber slotNumber)
        {
            SlotNumber = slotNumber;
        }

        public SlotNumber SlotNumber { get; private set; }
    }
}
