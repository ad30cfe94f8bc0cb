namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher
{
    /// <summary>
    /// Die Parameter, die der Bootstrapper an den PTPublisher übergibt.
    /// </summary>
    public class IxosBootstrapperParameter
    {
        /// <summary>
        /// The bootstrapper fills this from its first command-line argument.
        /// </summary>
        public string AppID;
        public string[] StaticUpdateUrls;
        public string DynamicPublishLocationUrl;
    }
}
