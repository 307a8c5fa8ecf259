using System.Collections.Generic;
using System.Linq;
using TELVEVIO.SWS.Device.Core.Interface;
using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.CIPFactory
{
    /// <summary>
    /// A configuration object of instance attributes whose data types are arrays. Each array
    /// element is a value named "{Key}/{attribute}/ARRAY/{index}{element type}".
    /// </summary>
    public class CIPObject : IConfigObject, ICIPObject, ICleanable
    {
        private readonly List<CIPAttribute> instanceAttributes_;
        private readonly Dictionary<string, CIPElementaryType> values_ = new Dictionary<string, CIPElementaryType>();

        public CIPObject(ushort classCode, ushort instanceId, params CIPAttribute[] instanceAttributes)
        {
            ClassCode = classCode;
            InstanceId = instanceId;
            instanceAttributes_ = instanceAttributes.OrderBy(a => a.Id).ToList();
            foreach (CIPAttribute attribute in instanceAttributes_)
            {
                CIPArrayType array = attribute.Array;
                for (uint i = 0; i < array.ElementsCount; i++)
                {
                    values_.Add(string.Format("{0}/{1}/{2}/{3}{4}", Key, attribute.Name, array.Name, i, array.ElementTypeName), (CIPElementaryType)array.GetElement(i));
                }
            }
        }

        #region IConfigObject

        public string Key
        {
            get { return string.Format("{0:X4}{1:X4}", ClassCode, InstanceId); }
        }

        public ushort ClassCode { get; private set; }

        public ushort InstanceId { get; private set; }

        public ushort MajorRev { get; set; }

        public ushort MinorRev { get; set; }

        /// <summary>
        /// Throws KeyNotFoundException for a name the object does not hold.
        /// </summary>
        public string GetValue(string path)
        {
            return values_[path].Value;
        }

        public void SetValue(string path, string value)
        {
            values_[path].Value = value;
        }

        public byte[] ToPacket()
        {
            return instanceAttributes_.SelectMany(a => a.GetBuffer()).ToArray();
        }

        public void FromPacket(byte[] packet)
        {
            int offset = 0;
            foreach (CIPAttribute attribute in instanceAttributes_)
            {
                offset = attribute.Array.SetBuffer(packet, offset);
            }
        }

        public void CopyTo(IConfigObject target)
        {
            target.FromPacket(ToPacket());
        }

        #endregion

        #region ICIPObject

        /// <summary>
        /// These objects have no class attributes.
        /// </summary>
        public IEnumerable<ICIPIdentifiable> ClassAttributesList
        {
            get { return Enumerable.Empty<ICIPIdentifiable>(); }
        }

        public IEnumerable<ICIPIdentifiable> InstanceAttributesList
        {
            get { return instanceAttributes_; }
        }

        public ICIPIdentifiable GetClassAttribute(int id)
        {
            return null;
        }

        public ICIPIdentifiable GetInstanceAttribute(int id)
        {
            return instanceAttributes_.FirstOrDefault(a => a.Id == id);
        }

        #endregion

        /// <summary>
        /// Drops the attributes and values; the object holds nothing afterwards.
        /// </summary>
        public void Cleanup()
        {
            values_.Clear();
            instanceAttributes_.Clear();
        }
    }
}
