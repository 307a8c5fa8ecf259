using System.Collections.Generic;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Def;
using TELVEVIO.SWS.Device.Core.Enum;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;
using TELVEVIO.SWS.Device.Core.Utilities;

namespace TELVEVIO.SWS.CIPFactory
{
    /// <summary>
    /// Creates the configuration objects of the device. Both series use one layout.
    /// </summary>
    public class ConfigObjectFactory
    {
        #region Private Fields

        private const ushort AssemblyClassCode = 0x04;
        private const int DataAttributeId = 3;
        private const int SlotCount = 6;
        private const int GuardLinkCount = 12;
        private const int DeviceNodeCount = 32;

        /// <summary>
        /// The configuration, then the input objects without and with a guard link connection.
        /// </summary>
        private static readonly string[] Keys = { "00040065", "00040064", "00040068" };

        #endregion

        #region Public

        /// <summary>
        /// Creates the object of the key with all values 0, or null for a key the device lacks.
        /// </summary>
        public IConfigObject CreateConfigObject(string key, Series revision)
        {
            CIPObject configObject;
            switch (key)
            {
                case "00040065":
                    // The relay ids of the six slots, then 32 device ids for each of the 12 guard
                    // links, as Helper.CalculateFullNameIndex lays them out.
                    configObject = new CIPObject(AssemblyClassCode, 0x65, new CIPAttribute(DataAttributeId, "DeviceId", new CIPArrayType("BYTE", 1, SlotCount + GuardLinkCount * DeviceNodeCount)));
                    break;
                case "00040064":
                case "00040068":
                    // The input words of the 12 guard links, as InputData reads them.
                    configObject = new CIPObject(AssemblyClassCode, ConvertUtil.StringToUshort("0x" + key.Substring(4)), new CIPAttribute(DataAttributeId, "Data", new CIPArrayType("UDINT", 4, GuardLinkCount * InputData.TagCount)));
                    break;
                default:
                    return null;
            }

            configObject.MajorRev = (ushort)revision;
            return configObject;
        }

        /// <summary>
        /// Creates every object of the revision.
        /// </summary>
        public IEnumerable<IConfigObject> CreateConfigObjectByRevision(Series revision)
        {
            return Keys.Select(key => CreateConfigObject(key, revision)).ToList();
        }

        #endregion
    }
}
