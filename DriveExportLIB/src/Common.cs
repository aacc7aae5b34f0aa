using System.IO;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    public static class Common
    {
        // Read the xml config file (see DevUtilities.XmlSerializeToFile) and decrypt its sensible data
        public static DriveExportConfig ReadConfigFromFile(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // Throws on a missing file or on XML that doesn't fit DriveExportConfig.
                // ParseConfigFile turns that into a null config.
                DriveExportConfig cfg = (DriveExportConfig)new XmlSerializer(typeof(DriveExportConfig)).Deserialize(fs);
                cfg.UnprotectData();
                return cfg;
            }
        }
    }
}
