/*
 * Runs FrameDumper end to end against the Game program, which prints its args, its RS_RTM_DISABLE
 * value, each Rag call it answers and each frame it writes. The tests check the order of that
 * output, the frames on disk and what becomes of args.txt in the build branch. StartCapture writes
 * a fresh tools root holding the given scene entries, then starts a capture of one scene with the
 * arguments 10000 and 500; InOrder checks that each expected text appears after the one before it.
 * All the tests share the real args.txt in that build branch folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Captures against the stand-in game, one at a time, since each run kills the game's
    /// processes.
    /// </summary>
    public class FrameDumperTests
    {
        /// <summary>
        /// A fixed folder rather than a temp one: its args.txt is the user's file, which a capture
        /// backs up to backupargs.txt and must put back afterwards.
        /// </summary>
        const string buildBranch = "/gta5/titleupdate/dev_ng";
        static readonly string argsFile = Path.Combine(buildBranch, "args.txt");
        static readonly string backupArgsFile = Path.Combine(buildBranch, "backupargs.txt");

        // With XML comments, and a macro widget with a Start of its own, as a config may have.
        const string macros = "<MacroWidgets><!-- macros -->" +
            "<Macro Name=\"SYSTEM:BANKS\"><!-- banks --><Widget Path=\"Renderer/Frame Capture/Capture Frames\">true</Widget></Macro>" +
            "<Macro Name=\"SYSTEM:RELOAD\"><Widget Path=\"Renderer/Shaders/Reload Shaders\" Start=\"3\" /></Macro>" +
            "</MacroWidgets>";

        /// <summary>
        /// Writes the tools root that RS_TOOLSROOT points at, with the given scene entries.
        /// </summary>
        internal static string WriteToolsRoot(string scenes)
        {
            string toolsRoot = RunningProgram.NewFolder();
            string automation = Directory.CreateDirectory(Path.Combine(toolsRoot, "techart/etc/automation")).FullName;
            // The base game arguments, one per line; CapturesACutScene expects a scene's ArgExtra
            // to add to them and its ArgSkip to remove one, giving "-windowed -rag -nohud".
            File.WriteAllText(Path.Combine(automation, "frameDumpArgs.txt"), "-windowed\n-nopopups\n-rag\n");
            File.WriteAllText(Path.Combine(automation, "frameDumpConfig.xml"),
                "<FrameDumpSettingsManager>" + macros + "<SceneWidgets>" + scenes + "</SceneWidgets></FrameDumpSettingsManager>");
            return toolsRoot;
        }

        static RunningProgram StartCapture(string work, string scene, string scenes, params string[] command)
        {
            string[] environment = { "RS_TOOLSROOT=" + WriteToolsRoot(scenes), "RS_BUILDBRANCH=" + buildBranch };
            // The scene name and the two numbers are FrameDumper's own arguments; command, if
            // given, is passed on to RunningProgram as the launcher.
            return new RunningProgram("FrameDumper", new[] { scene, "10000", "500" }, work, environment, command);
        }

        static void InOrder(string output, params string[] texts)
        {
            int at = 0;
            foreach (string text in texts)
            {
                int found = output.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "Not found in order: " + text + "\n" + output);
                // The next search starts just past this match, so a text expected twice must
                // really occur twice, in order.
                at = found + text.Length;
            }
        }

        [Fact]
        public void CapturesACutScene()
        {
            string work = RunningProgram.NewFolder();
            // Read before the run so the test can show the capture leaves the file exactly as it
            // found it.
            string userArgs = File.ReadAllText(argsFile);
            string scene = "<Scene Name=\"cs_test\">" +
                "<Widget Path=\"Cut Scene Debug/Current Scene/Play Back/Playback Rate\">0.5</Widget>" +
                "<Widget Path=\"Renderer/Frame Capture/Frame Step\">2</Widget>" +
                "<Widget Path=\"Cut Scene Debug/Current Scene/Camera/Offset\">1,2.5,3</Widget>" +
                "<Widget Path=\"Cut Scene Debug/Current Scene/Display/Hide Subtitles\" Start=\"3\">true</Widget>" +
                "<ArgExtra>-nohud</ArgExtra><ArgSkip>-nopopups</ArgSkip></Scene>";

            string output = StartCapture(work, "cs_test", scene).Finish();

            // Ten frames, the Game program's whole scene, found under the work folder's
            // x:/framecap/cs_test.
            Assert.Equal(10, Directory.GetFiles(Path.Combine(work, "x:/framecap/cs_test")).Length);
            // Setup calls come before Play: the capture bool, the bank, the scene name, the start
            // button, a Pause, the shader reload, then the scene's widgets without Start in file
            // order with values as written (0.5, 2, 1,2.5,3). Only after Play does the Start 3
            // widget come, after frame 2 is announced and before frame 3.
            InOrder(output,
                "Game args: -windowed -rag -nohud",
                "Game RS_RTM_DISABLE=true",
                "Rag OK: bool | Renderer/Frame Capture/Capture Frames | True",
                "Rag OK: bank | Cut Scene Debug",
                "Rag OK: string | Cut Scene Debug/Cut Scenes | cs_test",
                "Rag OK: button | Cut Scene Debug/Start or End Selected Cut scene",
                "Rag OK: vcr | Cut Scene Debug/Current Scene/Play Back/Playback | Pause",
                "Rag OK: button | Renderer/Shaders/Reload Shaders",
                "Rag OK: float | Cut Scene Debug/Current Scene/Play Back/Playback Rate | 0.5",
                "Rag OK: int | Renderer/Frame Capture/Frame Step | 2",
                "Rag OK: vector | Cut Scene Debug/Current Scene/Camera/Offset | 1,2.5,3",
                "Rag OK: vcr | Cut Scene Debug/Current Scene/Play Back/Playback | Play",
                "Game frame cs_test-00002.png",
                "Rag OK: bool | Cut Scene Debug/Current Scene/Display/Hide Subtitles | True",
                "Game frame cs_test-00003.png");
            // A widget with a Start is reported with its frame, the last part of its path and its
            // value.
            Assert.Contains("Post widget: 3 (Hide Subtitles) true", output);
            // The user's args.txt is back as it was and the backup is gone.
            Assert.Equal(userArgs, File.ReadAllText(argsFile));
            Assert.False(File.Exists(backupArgsFile));
        }

        [Fact]
        public void ReportsWhatGoesWrongAndCapturesOn()
        {
            // With no arguments FrameDumper prints its usage.
            string usage = RunningProgram.Run("FrameDumper", Path.GetTempPath());
            Assert.Contains("Usage: FrameDumper.exe", usage);

            // The int widget refuses a float; the vector after it goes over a new connection.
            string scene = "<Scene Name=\"cs_*\"><Widget Path=\"Nope/Missing\">1</Widget>" +
                "<Widget Path=\"Renderer/Frame Capture/Frame Step\">1.5</Widget>" +
                "<Widget Path=\"Cut Scene Debug/Current Scene/Camera/Offset\">0,0,1</Widget></Scene>";
            // Without a user's args file, the generated one goes when the capture ends.
            string userArgs = File.ReadAllText(argsFile);
            // The user's file is put back straight after the run, before any assert can fail and
            // leave it missing.
            File.Delete(argsFile);
            string output = StartCapture(RunningProgram.NewFolder(), "cs_errors", scene).Finish();
            bool argsLeft = File.Exists(argsFile);
            File.WriteAllText(argsFile, userArgs);
            Assert.False(argsLeft);
            // A refused write is reported as a message rather than an exception.
            Assert.DoesNotContain("Exception", output);

            // The missing widget is only a warning, while the refused write is an error; the
            // capture goes on to the last frame.
            InOrder(output,
                "Game Rag client connected",
                "Warning: Could not find widget 'Nope/Missing'",
                "Error: Float widget 'Renderer/Frame Capture/Frame Step' could not write value '1.5'. Skipping",
                "Game Rag client connected",
                "Rag OK: vector | Cut Scene Debug/Current Scene/Camera/Offset | 0,0,1",
                "Game frame cs_errors-00010.png");

            // A game that dies while it loads leaves nothing to connect to.
            var capture = StartCapture(RunningProgram.NewFolder(), "cs_crash", "");
            // Waits until the game has printed its startup lines, then kills it before Rag is up.
            capture.WaitFor("Game RS_RTM_DISABLE=true");
            foreach (Process game in Process.GetProcesses())
            {
                if (game.ProcessName.StartsWith("game_win64_bankrelease"))
                {
                    game.Kill();
                }
            }
            output = capture.Finish();
            // That run ended before it could put the user's args back.
            File.Copy(backupArgsFile, argsFile, true);
            File.Delete(backupArgsFile);

            // FrameDumper gives up once it cannot reach Rag and reports the failed capture.
            Assert.Contains("Error: Unable to connect to Rag after 10 seconds. Capture failed.", output);
        }

        [Fact]
        public void ClicksThePickerOnTheGameWindow()
        {
            // Enable Picker has no value and is pressed as a button; PICKER CLICK is carried out
            // as mouse and key events, first with an x,y value and then with one that can't be
            // read.
            string scene = "<Scene Name=\"cs_pick\"><Widget Path=\"Picker/Enable Picker With Default Settings\" />" +
                "<Widget Path=\"PICKER CLICK\">1200,900</Widget><Widget Path=\"PICKER CLICK\">1200x900</Widget>" +
                "<Widget Path=\"Renderer/Frame Capture/Frame Step\">4</Widget></Scene>";

            // Run under xvfb-run on a 2400x1800 virtual screen so a screen resolution can be
            // found; "mono" is the launcher's last word.
            string output = StartCapture(RunningProgram.NewFolder(), "cs_pick", scene,
                "xvfb-run", "-a", "-s", "-screen 0 2400x1800x24", "mono").Finish();

            Assert.DoesNotContain("Screen resolution could not be detected", output);
            // One click is a move, then a key down, mouse down, mouse up and key up; the
            // unreadable value is skipped and the next widget is still written.
            InOrder(output,
                "Rag OK: button | Picker/Enable Picker With Default Settings",
                "user32 mouse_event flags=0x8001 dx=32767 dy=32767",
                "user32 keybd_event vk=0xa2 scan=0x1d flags=0x1",
                "user32 mouse_event flags=0x2",
                "user32 mouse_event flags=0x4",
                "user32 keybd_event vk=0xa2 scan=0x1d flags=0x2",
                "Error: Picker Click value: 1200x900 could not be read. Skipping.",
                "Rag OK: int | Renderer/Frame Capture/Frame Step | 4");
        }
    }
}
