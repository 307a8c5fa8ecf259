using System.Collections.Generic;

namespace TELVEVIO.SWS.Device.Core.Interface.CIPDef
{
    /// <summary>
    /// A configuration object, keyed "CCCCIIII" in hex by class code and instance id. Values are
    /// read and written as decimal text by name, such as "00040065/DeviceId/ARRAY/6BYTE".
    /// </summary>
    public interface IConfigObject
    {
        string Key { get; }

        ushort ClassCode { get; }

        ushort InstanceId { get; }

        ushort MajorRev { get; set; }

        ushort MinorRev { get; set; }

        string GetValue(string path);

        void SetValue(string path, string value);

        /// <summary>
        /// The attribute buffers in attribute id order.
        /// </summary>
        byte[] ToPacket();

        void FromPacket(byte[] packet);

        /// <summary>
        /// Copies the values into the target.
        /// </summary>
        void CopyTo(IConfigObject target);
    }

    /// <summary>
    /// A configuration object made of class and instance attributes.
    /// </summary>
    public interface ICIPObject
    {
        IEnumerable<ICIPIdentifiable> ClassAttributesList { get; }

        IEnumerable<ICIPIdentifiable> InstanceAttributesList { get; }

        ICIPIdentifiable GetClassAttribute(int id);

        ICIPIdentifiable GetInstanceAttribute(int id);
    }

    /// <summary>
    /// A configuration object kept as one data buffer of fields.
    /// </summary>
    public interface ICIPFile : IConfigObject
    {
        IEnumerable<ICIPIdentifiable> FieldsList { get; }
    }

    /// <summary>
    /// An attribute or field with an id, a name and a data type.
    /// </summary>
    public interface ICIPIdentifiable
    {
        string Name { get; }

        int Id { get; }

        ICIPDataType DataType { get; }

        byte[] GetBuffer();
    }

    /// <summary>
    /// Something whose value can be set from a buffer.
    /// </summary>
    public interface ICIPElement
    {
        void SetBuffer(byte[] buffer);
    }

    /// <summary>
    /// A data type with its current value as text.
    /// </summary>
    public interface ICIPDataType
    {
        string Name { get; }

        string Value { get; }
    }

    /// <summary>
    /// A data type made of elements, such as an array.
    /// </summary>
    public interface ICIPCompositeDataType : ICIPDataType
    {
        uint ElementsCount { get; }

        ICIPDataType GetElement(uint index);
    }
}
