using System.Resources;

namespace TELVEVIO.SWS.Device.Core
{
    /// <summary>
    /// Localized texts of the device component, read from CommRes.resx.
    /// </summary>
    public static class CommRes
    {
        private static ResourceManager resourceManager_;

        /// <summary>
        /// Resource manager over the embedded CommRes resources.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                return resourceManager_ ?? (resourceManager_ = new ResourceManager(typeof(CommRes).FullName, typeof(CommRes).Assembly));
            }
        }
    }
}
