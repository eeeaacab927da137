/*
 * Builds the run's launch arguments and widget commands. LoadArgs reads a base argument list from
 * a text file under the tools root. LoadConfig then reads an XML config, storing named macros and
 * collecting the widgets of every scene entry whose name matches, while ArgExtra and ArgSkip
 * entries edit the argument list. WriteArgs backs up the build's args.txt and replaces it with the
 * edited list, and RestoreArgs moves the backup back. Both base paths come from environment
 * variables, so a missing variable fails as soon as the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace FrameDumper
{
    class Settings
    {
        /// <summary>
        /// Null when the variable is unset; Path.Combine below then throws, and the class fails to
        /// initialise.
        /// </summary>
        static string toolsRoot = Environment.GetEnvironmentVariable("RS_TOOLSROOT");

        static string frameDumpArgs = Path.Combine(toolsRoot, @"techart\etc\automation\frameDumpArgs.txt");
        static string frameDumpConfig = Path.Combine(toolsRoot, @"techart\etc\automation\frameDumpConfig.xml");

        static string buildRoot = Environment.GetEnvironmentVariable("RS_BUILDBRANCH");
        /// <summary>
        /// The game-side args file is replaced for the run, and backupargs.txt holds the previous
        /// copy until RestoreArgs moves it back.
        /// </summary>
        static string localArgsFile = Path.Combine(buildRoot, "args.txt");
        static string backupArgsFile = Path.Combine(buildRoot, "backupargs.txt");

        /// <summary>
        /// Stores arguments lowercased and without leading dashes; WriteArgs adds one dash back to
        /// each.
        /// </summary>
        public List<string> argList = new List<string>();
        public Dictionary<string, List<WidgetCmd>> macroDict = new Dictionary<string, List<WidgetCmd>>();
        /// <summary>
        /// Filled by LoadConfig in config order, with copies of macro widgets mixed in among direct
        /// Widget entries.
        /// </summary>
        public List<WidgetCmd> sceneWidgets = new List<WidgetCmd>();

        /// <summary>
        /// Appends to argList rather than replacing it. Example: the line "--Foo" is stored as
        /// "foo", and blank lines are skipped.
        /// </summary>
        public void LoadArgs()
        {
            foreach (var line in File.ReadLines(frameDumpArgs))
            {
                var arg = line.TrimStart('-');
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    argList.Add(arg.ToLower());
                }
            }
        }

        public void WriteArgs()
        {
            // Any backup found here is moved back first, so the move below always saves the
            // pre-run copy rather than a generated one. File.Delete does nothing when the file is
            // missing.
            if (File.Exists(backupArgsFile))
            {
                File.Delete(localArgsFile);
                File.Move(backupArgsFile, localArgsFile);
            }

            if (File.Exists(localArgsFile))
            {
                File.Move(localArgsFile, backupArgsFile);
            }

            // Example: the stored "foo" is written as the line "-foo".
            var arguments = argList.Select(text => "-" + text).ToList();
            File.WriteAllLines(localArgsFile, arguments);

        }

        /// <summary>
        /// Removes the generated file. If there is no backup, the build is left without an
        /// args.txt.
        /// </summary>
        public void RestoreArgs()
        {
            File.Delete(localArgsFile);
            if (File.Exists(backupArgsFile))
            {
                File.Move(backupArgsFile, localArgsFile);
            }
        }

        /// <summary>
        /// A start that does not parse leaves WidgetStart at 0, and a delay that does not parse
        /// leaves WidgetDelay at 0. Delay is given in seconds and stored in milliseconds: "1.5"
        /// gives 1500, and "0.0004" rounds to 0.
        /// </summary>
        public WidgetCmd CreateWidgetFromStrings(string path, string value = "", string start = "0", string delay = "0.0")
        {
            var widget = new WidgetCmd
            {
                WidgetName = path,
                WidgetValue = value
            };
            if (int.TryParse(start, out int widgetStart))
            {
                widget.WidgetStart = widgetStart;
            }
            if (float.TryParse(delay, out float widgetDelayFloat))
            {
                widget.WidgetDelay = (int)Math.Round(widgetDelayFloat * 1000);
            }
            return widget;
        }

        /// <summary>
        /// Reads the Path attribute, which is required and checked by callers, the element text as
        /// the value, and the optional Start and Delay attributes, which default to "0" and "0.0".
        /// </summary>
        private WidgetCmd CreateWidgetFromNode(XmlNode widgetNode)
        {
            string widgetName = widgetNode.Attributes["Path"].Value;
            string widgetValue = widgetNode.InnerText;
            string widgetStart = "0";
            if (widgetNode.Attributes["Start"] != null)
            {
                widgetStart = widgetNode.Attributes["Start"].Value;
            }
            string widgetDelay = "0.0";
            if (widgetNode.Attributes["Delay"] != null)
            {
                widgetDelay = widgetNode.Attributes["Delay"].Value;
            }

            return CreateWidgetFromStrings(
                widgetName, widgetValue, widgetStart, widgetDelay);
        }

        /// <summary>
        /// Matches a config Name against the scene, ignoring case. "*" matches any scene, an equal
        /// name matches, and a name ending in '*' matches scenes that start with the text before
        /// its first '*'. Example: "bou1_*" matches "bou1_ext_p1_t07", while "*t07" matches only a
        /// scene literally named "*t07".
        /// </summary>
        private bool CheckNameForMatch(string sceneName, string searchText)
        {
            bool sceneMatch = false;
            if (searchText.ToLower() == "*")
            {
                sceneMatch = true;
            }

            else if (searchText.ToLower() == sceneName.ToLower())
            {
                sceneMatch = true;
            }

            else if (searchText.ToLower().EndsWith("*"))
            {
                string subText = searchText.ToLower().Split('*')[0];
                if (sceneName.ToLower().StartsWith(subText))
                {
                    sceneMatch = true;
                }
            }

            return sceneMatch;
        }

        /// <summary>
        /// Macros are read first so that scene entries can refer to them. Every matching scene
        /// entry contributes in document order, so a "*" entry and an exact entry both apply. If
        /// the MacroWidgets or SceneWidgets element is missing, SelectSingleNode returns null and
        /// the loop that follows throws.
        /// </summary>
        public void LoadConfig(string sceneName)
        {
            var doc = new XmlDocument();
            doc.Load(frameDumpConfig);
            var root = doc.DocumentElement;

            //get each macro defined in <FrameDumpSettingsManager><MacroWidgets>
            XmlNode macroRoot = root.SelectSingleNode("/FrameDumpSettingsManager/MacroWidgets");

            foreach (XmlNode macro in macroRoot.ChildNodes)
            {
                // Skips nodes without a Name, including comments and text nodes, whose Attributes
                // is null.
                if (macro.Attributes?["Name"] == null) { continue; }

                //get one macro, make a list of widgets
                string macroName = macro.Attributes["Name"].Value;
                var widgetCmdList = new List<WidgetCmd>();

                //parse selected macro widgets
                foreach (XmlNode subNode in macro.ChildNodes)
                {
                    if (subNode.Attributes?["Path"] == null) { continue; }
                    WidgetCmd widget = CreateWidgetFromNode(subNode);

                    widgetCmdList.Add(widget);
                }

                if (widgetCmdList.Count > 0)
                {
                    // Macros with no widgets are never stored, so references to them are ignored.
                    // A repeated macro Name makes Add throw.
                    macroDict.Add(macroName, widgetCmdList);
                }
            }

            //get each scene set defined in <FrameDumpSettingsManager><SceneWidgets>
            XmlNode sceneRoot = root.SelectSingleNode("/FrameDumpSettingsManager/SceneWidgets");

            foreach (XmlNode scene in sceneRoot.ChildNodes)
            {
                if (scene.Attributes?["Name"] == null) { continue; }

                //get one scene (or wildcard)
                string searchText = scene.Attributes["Name"].Value;

                bool sceneMatch = CheckNameForMatch(sceneName, searchText);

                if (!sceneMatch)
                {
                    continue;
                }

                //parse items in selected scene widgets
                foreach (XmlNode item in scene.ChildNodes)
                {
                    // A reference to an unknown or empty macro matches none of the branches below
                    // and adds nothing.
                    if (item.Name == "Macro" && macroDict.ContainsKey(item.InnerText))
                    {
                        int macroStart = 0;
                        if (item.Attributes["Start"] != null)
                        {
                            string startAttribute = item.Attributes["Start"].Value;
                            // A Start that does not parse sets macroStart to 0, and because the
                            // attribute exists, that 0 replaces the start of each of the macro's
                            // widgets.
                            int.TryParse(startAttribute, out macroStart);
                        }
                        foreach (WidgetCmd widget in macroDict[item.InnerText])
                        {
                            // Each reference adds copies, so its Start leaves the macro's own
                            // entries and other references alone; without Start, a widget keeps
                            // its own.
                            sceneWidgets.Add(new WidgetCmd
                            {
                                WidgetName = widget.WidgetName,
                                WidgetValue = widget.WidgetValue,
                                WidgetStart = item.Attributes["Start"] != null ? macroStart : widget.WidgetStart,
                                WidgetDelay = widget.WidgetDelay
                            });
                        }
                    }
                    else if (item.Name == "Widget" && item.Attributes["Path"] != null)
                    {
                        WidgetCmd widget = CreateWidgetFromNode(item);

                        sceneWidgets.Add(widget);
                    }
                    else if (item.Name == "ArgExtra" && !String.IsNullOrEmpty(item.InnerText))
                    {
                        // Stored the same way as LoadArgs entries; an argument that is already
                        // present is added again.
                        string extraArg = item.InnerText.ToLower().TrimStart('-');
                        argList.Add(extraArg);
                        Player.PrintColor(String.Format("Arg Extra: -{0}", extraArg), ConsoleColor.Yellow);
                    }
                    else if (item.Name == "ArgSkip" && !String.IsNullOrEmpty(item.InnerText))
                    {
                        string skipArg = item.InnerText.ToLower().TrimStart('-');
                        if (argList.Contains(skipArg))
                        {
                            // Removes only the first matching entry; a skip for an argument that
                            // is not in the list does nothing.
                            argList.Remove(skipArg);
                            Player.PrintColor(String.Format("Arg Skip: -{0}", skipArg), ConsoleColor.Yellow);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Describes one widget write. WidgetStart is the frame at which to apply it, where 0 or less
    /// means before playback. WidgetDelay is the wait in milliseconds after the write, and an empty
    /// or null value marks a button press.
    /// </summary>
    public class WidgetCmd
    {
        string m_WidgetName;
        string m_WidgetValue;
        int m_WidgetStart = 0;
        int m_WidgetDelay = 0;

        public string WidgetName
        {
            get { return m_WidgetName; }
            set { m_WidgetName = value; }
        }

        public string WidgetValue
        {
            get { return m_WidgetValue; }
            set { m_WidgetValue = value; }
        }

        public int WidgetStart
        {
            get { return m_WidgetStart; }
            set { m_WidgetStart = value; }
        }

        public int WidgetDelay
        {
            get { return m_WidgetDelay; }
            set { m_WidgetDelay = value; }
        }
    }
}
