/*
 * Assigns each Google item a unique output file name within its folder and keeps these assignments
 * in an XML cache between runs. ResolveMapping first looks for an existing assignment by Google
 * ID, folder and input name. If there is none, it takes the input name, or a numbered variant when
 * another item already holds that name in the folder. Two dictionaries index Items for fast
 * lookup, and AddItem and UpdateIndexes keep them in step with the list. LoadFromFile rebuilds the
 * indexes after deserializing, and CleanUpAndSaveToFile drops items not marked Processed before
 * writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    public class GID2FileMap
    {
        [XmlArray(ElementName = "Items")]
        [XmlArrayItem(ElementName = "Item")]
        public List<GID2FileMapping> Items { get; set; }

        /// <summary>
        /// Written as an attribute of the root element and set to the local time at each save.
        /// </summary>
        [XmlAttribute]
        public DateTime SaveDT { get; set; }

        // for fast retrieval
        Dictionary<string, GID2FileMapping> IndexByGoogleID { get; set; }

        /// <summary>
        /// Keyed by lower-cased folder and output name, so two output names that differ only in
        /// letter case count as a clash.
        /// </summary>
        Dictionary<string, GID2FileMapping> IndexByOutputFileName { get; set; }

        public GID2FileMap()
        {
            Items = new List<GID2FileMapping>();
            IndexByGoogleID = new Dictionary<string, GID2FileMapping>();
            IndexByOutputFileName = new Dictionary<string, GID2FileMapping>();
        }

        public void CleanUpAndSaveToFile(string fileName)
        {
            // Unprocessed items are removed from Items only, so the two index dictionaries can
            // still hold them after this call.
            SaveDT = DateTime.Now;

            // remove all unprocessed source files to keep the cache size small.
            Items.RemoveAll(x => !x.Processed);

            var serializer = new XmlSerializer(typeof(GID2FileMap));
            var ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty); // Avoid extra namespaces to not grow the file unnecessarily.

            using (var file = File.Create(fileName))
            {
                serializer.Serialize(file, this, ns);
            }
        }

        /// <summary>
        /// The indexes are non-public, so XmlSerializer does not write them. If the file is missing
        /// and createEmptyIfNotExists is false, File.OpenRead throws.
        /// </summary>
        public static GID2FileMap LoadFromFile(string fileName, bool createEmptyIfNotExists = true)
        {
            if (!File.Exists(fileName) && createEmptyIfNotExists) return new GID2FileMap();

            var deserializer = new XmlSerializer(typeof(GID2FileMap));
            var ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty);
            using (var fileStream = File.OpenRead(fileName))
            {
                var result =
                    (GID2FileMap)deserializer.Deserialize(fileStream);
                // Dictionary.Add throws on a duplicate key, so a file with two items sharing a
                // Google key or a folder and output name fails to load.
                result.Items.ForEach(x => { result.UpdateIndexes(x); });
                return result;
            }
        }

        private object _lockResolveMapping = new object();
        public string ResolveMapping(string googleid, string foldername, string filename)
        {
            // The lock makes the lookup, the counter search and the AddItem call one step, so
            // concurrent callers cannot take the same output name.
            lock (_lockResolveMapping)
            {
                // check if there is any existing mapping to this google ID
                GID2FileMapping mapItem = LookUpByGoogleID(googleid, foldername, filename);

                // A known item keeps its earlier output name. Marking it Processed keeps it
                // through the next save.
                if (mapItem!=null)
                {
                    // ok we found a match. set processed to true and return the output filename
                    mapItem.Processed = true;
                }
                else
                {
                    // ok ... we didid not find a match based on google id. next check if we clash with any existing mapping from another file
                    GID2FileMapping clashingMapping = LookUpByOutputFileName(foldername, filename);

                    if (clashingMapping==null)
                    {
                        // ok ... nothing is clashes . create a mapping
                        mapItem = new GID2FileMapping() { GoogleID = googleid, FolderName = foldername, InputFileName = filename, OutputFileName = filename, Processed = true };
                        AddItem(mapItem);
                    }
                    else
                    {
                        // there was a collision based on another file. keep incrementing a counter until the name is free.
                        string newFileName;
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
                        var extension = Path.GetExtension(filename);
                        int counter = 0;
                        // For example, if "report.pdf" is taken, the loop tries "report.1.pdf",
                        // then "report.2.pdf", and stops at the first name not already in use in
                        // that folder.
                        do
                        {
                            counter++;
                            newFileName = fileNameWithoutExtension + "." + (counter).ToString() + extension;
                        } while (LookUpByOutputFileName(foldername, newFileName) != null);

                        mapItem = new GID2FileMapping() { GoogleID = googleid, FolderName = foldername, InputFileName = filename, OutputFileName = newFileName, Processed = true };
                        AddItem(mapItem);
                    }
                }

                return mapItem.OutputFileName;
            }
        }

        private void AddItem(GID2FileMapping newItem)
        {
            Items.Add(newItem);
            UpdateIndexes(newItem);
        }

        /// <summary>
        /// Each item goes into both dictionaries. Any path that adds to Items must call this, or
        /// lookups will not find the item.
        /// </summary>
        private void UpdateIndexes(GID2FileMapping newItem)
        {
            IndexByGoogleID.Add(ToGoogleIDKey(newItem), newItem);
            IndexByOutputFileName.Add(ToOutputFileNameKey(newItem), newItem);
        }

        /// <summary>
        /// The lookup lower-cases the folder and file names but leaves the Google ID as it is, so
        /// ID matching is case-sensitive.
        /// </summary>
        private GID2FileMapping LookUpByGoogleID(string googleID, string foldername, string filename)
        {
            var lookupItem = new GID2FileMapping()
            {
                GoogleID = googleID,
                FolderName = foldername.ToLowerInvariant(),
                InputFileName = filename.ToLowerInvariant()
            };

            GID2FileMapping result;
            IndexByGoogleID.TryGetValue(ToGoogleIDKey(lookupItem), out result);
            return result;
        }

        private GID2FileMapping LookUpByOutputFileName(string foldername, string filename)
        {
            var lookupItem = new GID2FileMapping()
            {
                FolderName = foldername.ToLowerInvariant(),
                OutputFileName = filename.ToLowerInvariant()
            };

            GID2FileMapping result;
            IndexByOutputFileName.TryGetValue(ToOutputFileNameKey(lookupItem), out result);
            return result;
        }

        private string ToGoogleIDKey(GID2FileMapping item)
        {
            // "#" joins the parts. For example, ID "abc", folder "Docs" and file "A.txt" give the
            // key "abc#docs#a.txt".
            return item.GoogleID + "#" + item.FolderName.ToLowerInvariant() + "#" + item.InputFileName.ToLowerInvariant();
        }

        private string ToOutputFileNameKey(GID2FileMapping item)
        {
            // Folder "Docs" with output "A.1.txt" gives the key "docs#a.1.txt".
            return item.FolderName.ToLowerInvariant() + "#" + item.OutputFileName.ToLowerInvariant();
        }

    }
}
