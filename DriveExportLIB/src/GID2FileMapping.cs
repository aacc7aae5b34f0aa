/*
 * XML-serialized record linking a Google ID to a folder and input/output file names; Processed is
 * runtime-only and not saved.
 */
using System.Xml.Serialization;

namespace DriveExportLIB
{
	public class GID2FileMapping
	{
		[XmlAttribute("GID")]
		public string GoogleID { get; set; }
		[XmlAttribute("FN")]
		public string FolderName { get; set; }

		[XmlAttribute("IF")]
		public string InputFileName { get; set; }
		[XmlAttribute("OF")]
		public string OutputFileName { get; set; }

		[XmlIgnore]
		public bool Processed { get; set; }
	}
}
