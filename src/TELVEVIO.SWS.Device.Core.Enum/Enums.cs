namespace TELVEVIO.SWS.Device.Core.Enum
{
    /// <summary>
    /// Level of a log line handed to the host's logger.
    /// </summary>
    public enum LogType
    {
        Info,
        Error,
        DblLogError
    }

    /// <summary>
    /// Connection of the network interface; each value has a Connection entry in the relay catalog.
    /// </summary>
    public enum ConnectionAttr
    {
        NONE = 0,
        GUARD_LINK_INTERFACE
    }

    /// <summary>
    /// Series of the device; the numeric value is the configuration objects' major revision.
    /// </summary>
    public enum Series
    {
        A = 1,
        B = 2
    }

    /// <summary>
    /// Online state of the device data.
    /// </summary>
    public enum Status
    {
        Offline = 0,
        Online
    }

    /// <summary>
    /// How the device data was created.
    /// </summary>
    public enum InitializedMode
    {
        FromNothing,
        FromSavedData
    }

    /// <summary>
    /// Edition of the network driver that reaches the device.
    /// </summary>
    public enum LinxType
    {
        Standard,
        Gateway
    }

    /// <summary>
    /// Relay ids are 1..10 and device ids 11 and up; an empty slot reads 0. Catalog ids without a
    /// name here are used as plain numbers.
    /// </summary>
    public enum DeviceType
    {
        NONE = 0,
        GUARD_LINK_INTERFACE = 5,
        SMART_HUB_INTERFACE = 6,
        UNKNOWN_RELAY = 10,
        UNKNOWN = 11,
        UnknownDevice = 12,
        HmiDevice = 13
    }

    /// <summary>
    /// Resource keys of the placeholder texts in CommRes.
    /// </summary>
    public enum UnknownDeviceEnum
    {
        UnknownDevice,
        No_Device,
        Unknow_Device
    }
}
