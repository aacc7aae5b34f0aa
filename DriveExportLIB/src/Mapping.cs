/*
 * Keeps a persisted table that links each team drive ID to a unique, lowercase, sanitized local
 * folder name. A map is loaded from XML with LoadFromFile (empty if the file is absent),
 * reconciled against the current drive list with UpdateMapping, then written back with SaveToFile.
 * UpdateMapping reorders Items, and SaveToFile rewrites TeamDriveName values in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace DriveExportLIB
{
    public class TeamDriveFolderMapping
    {
        [XmlAttribute]
        public string GoogleID { get; set; }
        [XmlAttribute]
        public string TeamDriveName { get; set; }
        [XmlAttribute]
        public string FolderName { get; set; }

        /// <summary>
        /// Not serialized, so it is set only by a rename detected in UpdateMapping during the
        /// current run and is lost after save and reload.
        /// </summary>
        [XmlIgnore]
        public string OldFolderName { get; set; }
    }

    public class TeamDriveFolderMap
    {
        [XmlArray(ElementName = "Items"), XmlArrayItem(ElementName = "Item")]
        public List<TeamDriveFolderMapping> Items { get; set; }

        [XmlAttribute]
        public DateTime SaveDT { get; set; }

        /// <summary>
        /// Single throws when no mapping, or more than one, has the given ID.
        /// </summary>
        public TeamDriveFolderMapping this[string teamDriveID]
        {
            get
            {
                return Items.Single(x => x.GoogleID == teamDriveID);
            }
        }

        /// <summary>
        /// Mappings for drives absent from the list are kept unchanged; each processed mapping is
        /// re-added at the end of Items.
        /// </summary>
        public void UpdateMapping(List<MyTeamDrive> teamDrivelist)
        {
            foreach (var teamDrive in teamDrivelist)
            {
                var mapping = Items.SingleOrDefault(x => x.GoogleID == teamDrive.TeamDriveID);

                if (mapping == null)
                {
                    mapping = new TeamDriveFolderMapping()
                    {
                        GoogleID = teamDrive.TeamDriveID,
                        TeamDriveName = teamDrive.TeamDriveName,
                        FolderName = CommonProcessing.SanitizeFileName(teamDrive.TeamDriveName).ToLower()
                    };
                }
                else
                {
                    // Taking the mapping out first stops the name-collision check below from
                    // matching the mapping against itself.
                    Items.Remove(mapping);

                    if(teamDrive.TeamDriveName != mapping.TeamDriveName)
                    {
                        mapping.TeamDriveName = teamDrive.TeamDriveName;
                        mapping.OldFolderName = mapping.FolderName;
                        mapping.FolderName = CommonProcessing.SanitizeFileName(teamDrive.TeamDriveName).ToLower();
                    }
                }

                // Two drives both named "Sales" with IDs A then B: A keeps "sales", while B
                // collides and becomes "sales_B".
                if(Items.Exists(x => (x.FolderName == mapping.FolderName)))
                {
                    mapping.FolderName = mapping.FolderName + "_" + mapping.GoogleID;
                }
            
                Items.Add(mapping);
            }
        }

        public static TeamDriveFolderMap LoadFromFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                var serializer = new XmlSerializer(typeof(TeamDriveFolderMap));
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "");

                using (var stream = System.IO.File.OpenRead(fileName))
                {
                    return (TeamDriveFolderMap)serializer.Deserialize(stream);
                }
            }
            else
            {
                // A missing file yields an empty, non-null Items list, so UpdateMapping can run on
                // it directly.
                return new TeamDriveFolderMap() { Items = new List<TeamDriveFolderMapping>() };
            }
        }

        public void SaveToFile(string fileName)
        {
            // Characters not allowed in XML are dropped from the drive names so serialization does
            // not fail on them.
            foreach(var element in Items)
            {
                element.TeamDriveName = new string(
                    element.TeamDriveName.Where(c => XmlConvert.IsXmlChar(c)).ToArray());
            }

            SaveDT = DateTime.Now;

            var serializer = new XmlSerializer(typeof(TeamDriveFolderMap));
            var ns = new XmlSerializerNamespaces();
            // The empty prefix/namespace pair keeps the default xsi and xsd declarations out of
            // the saved XML.
            ns.Add("", "");

            using (var stream = System.IO.File.Create(fileName))
            {
                serializer.Serialize(stream, this, ns);
            }
        }
    }






}
