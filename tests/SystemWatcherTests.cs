/*
 * Runs the SystemWatcher program on a generated triggerSettings.xml to check which file events run
 * a trigger's PreEvent command, and loads such a file straight into TriggerManager to check how it
 * is parsed. Trigger builds one trigger that watches *.png, with the given folder element, command
 * and event; its PreEvent argument "ran:" lets the command's own output be told apart from the
 * watcher's log. The watcher runs until "q" is typed on its standard input.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LORVIVIO.TechArt.FileSystemWatcher;
using Xunit;

namespace Tests
{
    public class SystemWatcherTests
    {
        static string Trigger(string folderElement, string cmd, string subfolders = "false", string trigger = "Created")
        {
            return "<Trigger value=\"" + trigger + "\">" + folderElement + "<FileType value=\"*.png\" />" +
                "<Subfolders value=\"" + subfolders + "\" /><PreEvent cmd=\"" + cmd + "\" arg=\"ran:\" /></Trigger>";
        }

        static string WriteSettings(string folder, params string[] triggers)
        {
            string settings = Path.Combine(folder, "triggerSettings.xml");
            File.WriteAllText(settings, "<FrameDumpWatcherSettings>" + string.Join("", triggers) + "</FrameDumpWatcherSettings>");
            return settings;
        }

        [Fact]
        public void RunsTheCommandOfATriggerOnEachNewOrChangedFile()
        {
            string work = RunningProgram.NewFolder();
            string frames = Directory.CreateDirectory(Path.Combine(work, "frames")).FullName;
            string broken = Directory.CreateDirectory(Path.Combine(work, "broken")).FullName;
            string bare = Directory.CreateDirectory(Path.Combine(work, "bare")).FullName;
            string changed = Directory.CreateDirectory(Path.Combine(work, "changed")).FullName;
            // Six triggers: echo on creation, a command that doesn't exist, one without a
            // PreEvent, echo on change, a folder that doesn't exist, and one without a Folder
            // element.
            string settings = WriteSettings(work,
                Trigger("<Folder value=\"" + frames + "\" />", "/bin/echo"),
                Trigger("<Folder value=\"" + broken + "\" />", "/no/such/command"),
                "<Trigger value=\"Created\"><Folder value=\"" + bare + "\" /><FileType value=\"*.png\" /></Trigger>",
                Trigger("<Folder value=\"" + changed + "\" />", "/bin/echo", trigger: "Changed"),
                Trigger("<Folder value=\"" + work + "/missing\" />", "/bin/echo"),
                Trigger("", "/bin/echo"));

            var watcher = new RunningProgram("SystemWatcher", new[] { settings }, work);
            // Files are written only once the watcher is ready, so none of their events can be
            // missed.
            watcher.WaitFor("Press 'q' to quit");
            // A trigger without a PreEvent runs nothing and leaves the others running.
            File.WriteAllText(Path.Combine(bare, "a.png"), "");
            watcher.WaitFor("File: " + bare + "/a.png Created");
            File.WriteAllText(Path.Combine(broken, "a.png"), "");
            watcher.WaitFor("Cmd /no/such/command does not exists");
            // Two spaces stay two only when the path reaches the command quoted. The command's own
            // line starts with "ran:"; the watcher's log of it does not.
            File.WriteAllText(Path.Combine(frames, "shot  1.png"), "");
            watcher.WaitFor("\nran: " + frames + "/shot  1.png");
            File.WriteAllText(Path.Combine(changed, "c.png"), "1");
            watcher.WaitFor("\nran: " + changed + "/c.png");
            // Changes within 10 ms of the last count as one; a later change runs the command again.
            Thread.Sleep(100);
            File.AppendAllText(Path.Combine(changed, "c.png"), "2");
            watcher.WaitFor("\nran: " + changed + "/c.png", 2);
            // "q" on standard input ends the watcher; Finish then closes input and waits for it.
            watcher.Type("q");
            string output = watcher.Finish();

            Assert.Contains("Loading Config file from " + settings, output);
            Assert.Contains("IGNORE]\t" + work + "/missing does not exist", output);
            // Only the four existing folders are watched; the missing folder and the trigger
            // without one are not.
            Assert.Equal(4, Regex.Matches(output, @"\[WATCHING:\]").Count);
        }

        [Fact]
        public void ParsesSubfoldersAndKeepsATriggerWithoutAFolder()
        {
            string settings = WriteSettings(RunningProgram.NewFolder(),
                Trigger("<Folder value=\"a\" />", "/bin/echo", "TRUE"),
                Trigger("<Folder value=\"b\" />", "/bin/echo", "1"),
                Trigger("", "/bin/echo", "true"));
            var manager = new TriggerManager();

            manager.LoadConfig(settings);

            // Subfolders is true for "true" in any case, while "1" counts as false.
            Assert.Equal(new[] { true, false, true }, manager.TriggerList.Select(t => t.T_subFolders));
            // A trigger without a Folder element is still loaded, with a null folder.
            Assert.Equal(new[] { "a", "b", null }, manager.TriggerList.Select(t => t.T_Folder));
            Assert.Equal("ran:", manager.TriggerList[0].preEvent.Args);
        }
    }
}
