using TELVEVIO.SWS.Device.Core.Interface.CIPDef;

namespace TELVEVIO.SWS.CIPFactory
{
    /// <summary>
    /// An instance attribute holding an array.
    /// </summary>
    public class CIPAttribute : ICIPIdentifiable, ICIPElement
    {
        public CIPAttribute(int id, string name, CIPArrayType dataType)
        {
            Id = id;
            Name = name;
            Array = dataType;
        }

        public string Name { get; private set; }

        public int Id { get; private set; }

        public ICIPDataType DataType
        {
            get { return Array; }
        }

        internal CIPArrayType Array { get; private set; }

        public byte[] GetBuffer()
        {
            return Array.GetBuffer();
        }

        public void SetBuffer(byte[] buffer)
        {
            Array.SetBuffer(buffer, 0);
        }
    }
}
