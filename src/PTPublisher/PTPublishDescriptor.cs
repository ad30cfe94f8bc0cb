/*
 * XML-serializable shapes that describe a published package: product name, app ID, version,
 * download URLs, a startup command and zip archives, each listing files with a size and hash.
 * Arrays marked XmlElement are written as repeated sibling elements with no wrapper element.
 */
using System.Xml.Serialization;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher {

	public class PTPublishDescriptor {

		/// <summary>
		/// The version string is parsed on every read, and XmlIgnore keeps it out of the XML. The
		/// default empty Version makes System.Version throw.
		/// </summary>
		[XmlIgnore]
		public System.Version ComparableVersion => new System.Version(Version);

		public string ProductName = "";
		public string AppID = "";
		public string Version = "";
		[XmlElement("DownloadUrl")]
		public string[] DownloadUrl = System.Array.Empty<string>();
		public PTPublishDescriptorStartup Startup = new PTPublishDescriptorStartup();
		public string InstallerLocalname = "";


		[XmlElement("Zip")]
		public PTPublishDescriptorZipFile[] ZipFiles = System.Array.Empty<PTPublishDescriptorZipFile>();

		/// <summary>
		/// XmlIgnore keeps these bytes out of serialization.
		/// </summary>
		[XmlIgnore]
		public byte[] RawData;
	}

	public class PTPublishDescriptorStartup {
		[XmlAttribute]
		public string Localname = "";
		[XmlAttribute]
		public string Arguments = "";
	}

	public class PTPublishDescriptorZipFile {
		[XmlAttribute]
		public long Size = 0;

		[XmlAttribute]
		public string Name = "";

		[XmlAttribute]
		public string Hash = "";

		[XmlElement("File")]
		public PTPublishDescriptorFile[] Files = System.Array.Empty<PTPublishDescriptorFile>();

	}

	public class PTPublishDescriptorFile {
		[XmlAttribute]
		public long Size = 0;

		/// <summary>
		/// Serialized under the XML attribute name Name, not Localname.
		/// </summary>
		[XmlAttribute("Name")]
		public string Localname = "";

		[XmlAttribute]
		public string Hash = "";

	}
}
