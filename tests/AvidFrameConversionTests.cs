/*
 * Runs AvidFrameConversionConsole as a separate process on small folders of numbered shot frames,
 * checks its printed report and the resulting file names, and calls DropFrame's converters
 * directly. NewShotFolder writes each frame's own number as the file's content, so after a rename
 * a test can tell which source frame ended up under which name. The tests expect upper-cased,
 * five-digit names renumbered from non-drop to drop frame, and show that when two source frames
 * map to one drop-frame number, only one file is left.
 */
using System.IO;
using System.Linq;
using LORVIVIO.TechArt.AvidFrameConversion;
using Xunit;

namespace Tests
{
    public class AvidFrameConversionTests
    {
        const string program = "AvidFrameConversionConsole";

        static string NewShotFolder(params string[] frames)
        {
            // Each call gets its own new temp folder, so tests never see each other's frames.
            string folder = Path.Combine(RunningProgram.NewFolder(), "shot");
            Directory.CreateDirectory(folder);
            foreach (string frame in frames)
            {
                File.WriteAllText(Path.Combine(folder, "shot-" + frame + ".png"), frame);
            }
            return folder;
        }

        static string[] Names(string folder)
        {
            // Sorted so the listing can be compared with an expected array whatever order the file
            // system returns.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ConvertsAFolderInPlace()
        {
            string folder = NewShotFolder("0001", "0499", "0500", "1600");

            // The folder is given twice: once as the working folder and once as the source image
            // folder; with no -output the frames are renamed in place.
            string output = RunningProgram.Run(program, folder, folder);

            Assert.Contains("Processed 4 frames.", output);
            // Four frames go in but three files come out: 0499 and 0500 both become 499 (the
            // DropFrame checks below hold 499→499 and 500→499), the file kept there holds "0500",
            // and 1600 becomes 1598.
            Assert.Equal(new[] { "SHOT-00001.png", "SHOT-00499.png", "SHOT-01598.png" }, Names(folder));
            Assert.Equal("0500", File.ReadAllText(Path.Combine(folder, "SHOT-00499.png")));
        }

        [Fact]
        public void CopiesIntoANewOutputFolderFromAStartFrame()
        {
            string folder = NewShotFolder("0001", "0499");
            // Neither "new" nor "out" exists beforehand, so the test expects the program to create
            // both.
            string outputFolder = Path.Combine(RunningProgram.NewFolder(), "new", "out");

            string output = RunningProgram.Run(program, folder, folder, "-output=" + outputFolder, "-startFrame=1000");

            Assert.Contains("Processed 2 frames.", output);
            // 1001 drops to 1000; 1499 is the dropped frame, left alone in the source.
            Assert.Equal(new[] { "SHOT-01000.png" }, Names(outputFolder));
            // The source names are unchanged, so with -output the frames are copied rather than
            // renamed.
            Assert.Equal(new[] { "shot-0001.png", "shot-0499.png" }, Names(folder));
        }

        [Fact]
        public void PrintsHelpForNoArguments()
        {
            string output = RunningProgram.Run(program, Path.GetTempPath());

            Assert.Contains("Usage: AvidFrameConversionConsole.exe sourceImageFolder", output);
        }

        [Fact]
        public void ReportsInputErrorsAndConvertsNothing()
        {
            string folder = NewShotFolder("0600");
            string aFile = Path.Combine(folder, "shot-0600.png");

            // Each bad input is run against the same one-frame folder: a source folder that
            // doesn't exist, an output path under a file, which can't become a folder, and a start
            // frame that isn't a number.
            string missing = RunningProgram.Run(program, folder, folder + "-missing");
            string badOutput = RunningProgram.Run(program, folder, folder, "-output=" + Path.Combine(aFile, "out"));
            string badStart = RunningProgram.Run(program, folder, folder, "-startFrame=ten");

            Assert.Contains("Error: The specified image folder below doesn't exist.", missing);
            Assert.Contains("Error: outputFolder below doesn't exist, and couldn't be created.", badOutput);
            // The rejected value is printed on the line after the message.
            Assert.Contains("Error: Invalid startFrame below.\nten", badStart);
            Assert.All(new[] { missing, badOutput, badStart }, output => Assert.DoesNotContain("Processed", output));
            // None of the three runs renamed anything.
            Assert.Equal(new[] { "shot-0600.png" }, Names(folder));
        }

        [Fact]
        public void DropFrameRulesHoldBothWaysAtTheBoundaries()
        {
            // Each pair is input then expected result; one frame is dropped at 499 and another at
            // 1499, so 500 and 1500 both fall back, and by 2500 three have been dropped.
            var nonDropToDrop = new[] { new[] { 499, 499 }, new[] { 500, 499 }, new[] { 1499, 1498 }, new[] { 1500, 1498 }, new[] { 2500, 2497 } };
            foreach (var pair in nonDropToDrop)
            {
                Assert.Equal(pair[1], DropFrame.convertFrameIntToDropFrame(pair[0]));
            }
            // The reverse skips the dropped numbers: 498 stays 498, but 499 goes to 500 and 1498
            // to 1500.
            var dropToNonDrop = new[] { new[] { 498, 498 }, new[] { 499, 500 }, new[] { 500, 501 }, new[] { 1498, 1500 }, new[] { 1499, 1501 }, new[] { 2497, 2500 } };
            foreach (var pair in dropToNonDrop)
            {
                Assert.Equal(pair[1], DropFrame.convertDropFrameIntToNonDrop(pair[0]));
            }
            Assert.Equal("00007", DropFrame.convertIntToFiveDigitString(7));
            // A number longer than five digits is kept whole, not cut.
            Assert.Equal("123456", DropFrame.convertIntToFiveDigitString(123456));
        }
    }
}
