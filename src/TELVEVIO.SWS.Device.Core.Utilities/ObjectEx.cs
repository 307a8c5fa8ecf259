namespace TELVEVIO.SWS.Device.Core.Utilities
{
    /// <summary>
    /// Text of the place a log line comes from.
    /// </summary>
    public static class ObjectEx
    {
        /// <summary>
        /// "Type.Method", with ":line" behind it when a line is given.
        /// </summary>
        public static string ToString(object obj, string method, int line = 0)
        {
            string place = obj.GetType().Name + "." + method;
            return line > 0 ? place + ":" + line : place;
        }
    }
}
