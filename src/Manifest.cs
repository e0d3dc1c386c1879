/*
 * Parses component manifests from XML into a name, an optional description and a list of file
 * entries, each with a relative path and an unsigned version. Parsing is all-or-nothing:
 * LoadManifest returns null if the header lacks a name or any File element is invalid, so callers
 * only see complete manifests. ComparePaths defines the case-insensitive path order used by both
 * the manifest's file list and Component.Update's merge.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Rennetia
{
    public class FileManifest
    {
        public string Path { get; set; }
        public uint Version { get; set; }

        #region Load

        /// <summary>
        /// Returns null when the node is not an element or Path or Version is missing or invalid.
        /// The private constructor keeps half-built entries from being created elsewhere.
        /// </summary>
        public static FileManifest LoadManifest(XmlNode Node)
        {
            FileManifest Manifest = new FileManifest();
            if (!Manifest.Load(Node)) { return null; }
            return Manifest;
        }

        FileManifest()
        {
        }

        bool Load(XmlNode Node)
        {
            XmlElement Element = Node as XmlElement;

            if (Element == null)
            {
                return false;
            }

            if (!Element.HasAttribute("Path"))
            {
                return false;
            }

            // Rooted paths are rejected below, as is any segment exactly equal to .., split on
            // either slash: bin/../../x fails, while a..b/x passes.
            Path = Element.Attributes["Path"].Value;

            //A file must stay inside its component's folder.
            if (System.IO.Path.IsPathRooted(Path) || Array.IndexOf(Path.Split('/', '\\'), "..") >= 0)
            {
                return false;
            }

            if (!Element.HasAttribute("Version"))
            {
                return false;
            }

            UInt32 Version;

            // Negative, fractional or out-of-range values fail TryParse and reject the entry; 0 is
            // accepted.
            if (!UInt32.TryParse(Element.Attributes["Version"].Value, out Version))
            {
                return false;
            }

            this.Version = Version;

            return true;
        }
        #endregion

        //Comparison.
        #region Compare
        public static int ComparePaths(FileManifest FM1, FileManifest FM2)
        {
            // Both paths are lower-cased before a culture-sensitive String.Compare, so Bin/A.dll
            // and bin/a.dll compare equal.
            return String.Compare(FM1.GetComparisonSafePath(), FM2.GetComparisonSafePath());
        }

        public string GetComparisonSafePath()
        {
            return Path.ToLower(); 
        }
        #endregion
    }

    public class ComponentManifest
    {
        public string Name { get; set; }
        public List<FileManifest> Files { get; set; }
        public string Description { get; set; }

        #region Load

        ComponentManifest()
        {
            // Files starts empty, so a manifest without a Files element still has a usable empty
            // list.
            Files = new List<FileManifest>();
        }

        public static ComponentManifest LoadManifest(XmlNode Node)
        {
            ComponentManifest Manifest = new ComponentManifest();
            if (!Manifest.Load(Node)) { return null; }
            return Manifest;
        }

        bool Load(XmlNode Node)
        {
            if (Node == null)
            {
                return false;
            }

            // For an XmlDocument this selects a root element named Manifest; any other root leaves
            // Root null and parsing fails.
            XmlElement Root = (XmlElement) Node.SelectSingleNode("Manifest");

            if (!ParseManifest(Root))
            {
                return false;
            }

            //Make sure they are sorted.
            Files.Sort(FileManifest.ComparePaths);

            return true;
        }

        bool ParseManifest(XmlElement Manifest)
        {
            if (Manifest == null)
            {
                return false;
            }

            XmlElement Header = (XmlElement) Manifest.SelectSingleNode("Header");

            if (!ParseHeader(Header))
            {
                return false;
            }

            // The Files element is optional, and ParseFiles treats its absence as an empty list. A
            // single bad File rejects the whole manifest.
            XmlElement Files = (XmlElement) Manifest.SelectSingleNode("Files");

            if (!ParseFiles(Files))
            {
                return false;
            }

            return true;
        }

        bool ParseHeader(XmlElement Header)
        {
            if (Header == null)
            {
                return false;
            }

            XmlElement Name = (XmlElement) Header.SelectSingleNode("Name");

            if ((Name == null) || (String.IsNullOrEmpty(Name.InnerText)))
            {
                return false;
            }

            this.Name = Name.InnerText;

            XmlElement Description = (XmlElement)Header.SelectSingleNode("Description");

            // The description is optional. Empty text leaves it null, and Component.Description
            // then falls back past it.
            if ((Description != null) && (!String.IsNullOrEmpty(Description.InnerText)))
            {
                this.Description = Description.InnerText;
            }

            return true;
        }

        bool ParseFiles(XmlElement Files)
        {
            if (Files != null)
            {
                XmlNodeList FilesList = Files.SelectNodes("File");

                if (FilesList != null)
                {
                    foreach (XmlElement File in FilesList)
                    {
                        if (!ParseFile(File))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        bool ParseFile(XmlElement File)
        {
            if (File == null)
            {
                return false;
            }

            FileManifest Manifest = FileManifest.LoadManifest(File);

            if (Manifest == null)
            {
                return false;
            }

            Files.Add(Manifest);

            return true; 
        }
        #endregion

        #region Query

        /// <summary>
        /// Linear search with culture-aware, case-insensitive matching that returns the first hit
        /// or null. Path must not be null, since Equals is called on it.
        /// </summary>
        public FileManifest FindPath(string Path)
        {
            foreach (FileManifest File in Files)
            {
                if (Path.Equals(File.Path, StringComparison.CurrentCultureIgnoreCase))
                {
                    return File;
                }
            }

            return null;
        }
        #endregion
    }
}
