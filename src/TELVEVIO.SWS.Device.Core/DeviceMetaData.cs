using System;
using System.IO;

namespace TELVEVIO.SWS.Device.Core
{
    /// <summary>
    /// Where the device description ships: beside the library's assembly where it was loaded
    /// from, also when the host runs a shadow copy of it.
    /// </summary>
    public static class DeviceMetaData
    {
        private const string PsXmlFileName = "DeviceMetaData.xml";

        /// <summary>
        /// Full path of the device description XML, which holds the relay catalog.
        /// </summary>
        public static string PsXmlPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(new Uri(typeof(DeviceMetaData).Assembly.CodeBase).LocalPath), PsXmlFileName);
            }
        }
    }
}
