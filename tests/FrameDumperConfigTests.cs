/*
 * Checks how Settings.LoadConfig picks scene entries from frameDumpConfig.xml. Scene names match
 * without regard to case, "*" matches any scene and "cs_*" any name with that prefix, and every
 * matching entry is applied in file order. A Macro expands into its widgets, and Delay is given in
 * seconds and stored in milliseconds, so 1.25 becomes 1250.
 */
using System;
using System.Linq;
using FrameDumper;
using Xunit;

namespace Tests
{
    public class FrameDumperConfigTests
    {
        [Fact]
        public void AppliesEveryMatchingSceneEntryWithMacroStartsAndDelays()
        {
            // Settings reads both variables once, when it is first used.
            Environment.SetEnvironmentVariable("RS_TOOLSROOT", FrameDumperTests.WriteToolsRoot(
                "<!-- scenes --><Scene Name=\"CS_Intro\"><Widget Path=\"exact\" Delay=\"1.25\" /></Scene>" +
                "<Scene Name=\"*\"><Macro Start=\"4\">SYSTEM:RELOAD</Macro></Scene>" +
                "<Scene Name=\"cs_*\"><Widget Path=\"prefix\" Start=\"2\">on</Widget><Macro>SYSTEM:RELOAD</Macro></Scene>" +
                "<Scene Name=\"cs_other\"><Widget Path=\"other\" /></Scene>"));
            // The build branch is pointed at an empty new folder.
            Environment.SetEnvironmentVariable("RS_BUILDBRANCH", RunningProgram.NewFolder());

            var intro = new Settings();
            intro.LoadConfig("cs_intro");
            var outro = new Settings();
            outro.LoadConfig("outro");

            // The macro's widget has Start 3 of its own, which a reference without Start keeps.
            Assert.Equal(new[] { "exact", "Renderer/Shaders/Reload Shaders", "prefix", "Renderer/Shaders/Reload Shaders" }, intro.sceneWidgets.Select(w => w.WidgetName));
            Assert.Equal(new[] { 0, 4, 2, 3 }, intro.sceneWidgets.Select(w => w.WidgetStart));
            Assert.Equal(new[] { 1250, 0, 0, 0 }, intro.sceneWidgets.Select(w => w.WidgetDelay));
            // outro matches only the "*" entry; neither cs_ entry applies to it.
            Assert.Equal(new[] { "Renderer/Shaders/Reload Shaders" }, outro.sceneWidgets.Select(w => w.WidgetName));
        }
    }
}
