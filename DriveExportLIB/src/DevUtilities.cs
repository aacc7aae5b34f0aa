/*
 * Writes an object graph to a file with BinaryFormatter or XmlSerializer, and reads a
 * BinaryFormatter file back into an untyped object that the caller must cast. Each method opens
 * its own FileStream and disposes it when done.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    public class DevUtilities
    {
        // ***********************************************************************
        // Serialize
        // ***********************************************************************
        public static void BinarySerializeToFile(object obj, string fileName)
        {
            // FileMode.Create replaces any existing file with the same name.
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                BinaryFormatter bf = new BinaryFormatter();

                bf.Serialize(fs, obj);
            }
        }

        // ***********************************************************************
        // Deserialize
        // ***********************************************************************
        public static object BinaryDeserializeFromFile(string fileName)
        {
            // FileMode.Open throws if the file does not exist.
            using (FileStream fs = new FileStream(fileName, FileMode.Open))
            {
                BinaryFormatter bf = new BinaryFormatter();

                return bf.Deserialize(fs);
            }
        }

        // ***********************************************************************
        // Serialize
        // ***********************************************************************
        public static void XmlSerializeToFile(object obj, Type objType, String fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                // The serializer is built from objType rather than from obj's runtime type, so the
                // XML layout follows objType.
                XmlSerializer xmlszr = new XmlSerializer(objType);

                xmlszr.Serialize(fs, obj);
            }
        }
    }
}
