/*
 * Reads an XML settings file into a list of Trigger objects. LoadConfig loads the document from
 * the given path or the stored default, then ParseConfig walks each Trigger element under the
 * FrameDumpWatcherSettings root and fills one Trigger from its child elements. The path lives in a
 * static field, so a path passed once becomes the default for later LoadConfig calls on any
 * instance. Each parse replaces TriggerList with a new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LORVIVIO.TechArt.FileSystemWatcher
{
    public class TriggerManager
    {
        /// <summary>
        /// Static, so it is shared by every instance, and LoadConfig overwrites it whenever it is
        /// given a path.
        /// </summary>
        private static string settingXML = "X:/Automation/triggerSettings.xml";
        private XmlDocument doc;
        private List<Trigger> _TriggerList;

        public List<Trigger> TriggerList
        {
            get { return _TriggerList; }
            set { _TriggerList = value; }
        }

        public void LoadConfig(string xmlFilePath = null)
        {
            if (xmlFilePath != null)
                settingXML = xmlFilePath;

            Console.WriteLine(String.Format("Loading Config file from {0}", settingXML));
            doc = new XmlDocument();
            // Throws if the file is missing or is not well-formed XML; nothing here catches it, so
            // the exception reaches the caller.
            doc.Load(settingXML);
            ParseConfig();
        }

        private void ParseConfig()
        {
            TriggerList = new List<Trigger>();

            // If the document's root element has a different name, root is null and the
            // SelectNodes call below throws.
            XmlNode root = doc.SelectSingleNode("FrameDumpWatcherSettings");

            XmlNodeList triggerNodes = root.SelectNodes("Trigger");
            foreach (XmlNode triggerNode in triggerNodes)
            {
                // Every Trigger element needs a value attribute, otherwise triggerValue is null
                // and reading Value throws.
                XmlAttribute triggerValue = triggerNode.Attributes["value"];
                Trigger trigger = new Trigger();
                trigger.T_trigger = triggerValue.Value;

                // Children are matched by element name. Comments, text nodes and unknown names
                // fall to default and are ignored, and a repeated element overwrites the earlier
                // value.
                foreach (XmlNode node in triggerNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Folder":
                            // Folder, FileType and Subfolders each need a value attribute; without
                            // one, the indexer returns null and reading Value throws.
                            trigger.T_Folder = node.Attributes["value"].Value;
                            break;
                        case "FileType":
                            trigger.T_fileType = node.Attributes["value"].Value;
                            break;
                        case "Subfolders":
                            // The comparison ignores case, so "True" or "TRUE" give true and any
                            // other text, such as "yes", gives false.
                            if (node.Attributes["value"].Value.ToLower() == "true")
                                trigger.T_subFolders = true;
                            else
                                trigger.T_subFolders = false;
                            break;
                        case "PreEvent":
                            // PreEvent needs both cmd and arg attributes for the same reason.
                            trigger.preEvent = new Trigger.Event();
                            trigger.preEvent.Command = node.Attributes["cmd"].Value;
                            trigger.preEvent.Args = node.Attributes["arg"].Value;
                            break;
                        default: break;
                    }
                }
                // A trigger is added even without a Folder child; Run then skips it because
                // T_Folder is null.
                TriggerList.Add(trigger);
            }
        }
    }
}
