using System.Xml.Serialization;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher {

	/// <summary>
	/// defines the component to be published and where it can be found
	/// </summary>
	public class PTPublishLocation {

		public string AppID = "";
		/// <summary>
		/// Stays "default" when the XML has no AppInstance element.
		/// </summary>
		public string AppInstance = "default";
		/// <summary>
		/// Each entry becomes a repeated sibling element. An empty array writes no element at all.
		/// </summary>
		[XmlElement("UpdateUrl")]
		public string[] UpdateUrl = System.Array.Empty<string>();
		[XmlElement("PrimaryHostnamesAndIps")]
		public string[] PrimaryHostnamesAndIps = System.Array.Empty<string>();
		[XmlElement("BackupHostnamesAndIps")]
		public string[] BackupHostnamesAndIps = System.Array.Empty<string>();
	}

}
