/*
 * Loads every XML file in a folder tree into a DocumentEntry, logging each path before it is
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib.Logging;

namespace rage.ToolLib
{
    public static class Utility
    {
        /// <summary>
        /// Every *.xml file under the folder and its subfolders, in path order.
        /// </summary>
        public static List<DocumentEntry> LoadDocuments(ILog log, string folderPath)
        {
            List<DocumentEntry> documents = new List<DocumentEntry>();
            // The ordinal sort keeps the load order fixed whatever order the file system lists
            // files in; a file that fails to parse throws from XDocument.Load and ends the loop.
            foreach (string path in Directory.GetFiles(folderPath, "*.xml", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                log.Information("Loading {0}", path);
                documents.Add(new DocumentEntry(path, XDocument.Load(path)));
            }
            return documents;
        }
    }
}
