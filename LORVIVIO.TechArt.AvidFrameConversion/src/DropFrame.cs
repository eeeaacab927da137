/*
 * Renumbers an image sequence so that every frame ending in 499 is skipped, renaming files in
 * place or copying them to another folder. processFramesInFolder reads the frame number after the
 * last hyphen of each name and adds startFrame. It drops frames whose last three digits are 499,
 * maps the rest through convertFrameIntToDropFrame and pads them to five digits.
 * convertDropFrameIntToNonDrop maps a dropped count back.
 */
using System.Linq;

namespace LORVIVIO.TechArt.AvidFrameConversion
{
    public class DropFrame
    {
        public static int convertFrameIntToDropFrame(int frameInt)
        {
            int thouExtra = 0;
            if (frameInt >= 500) { thouExtra = 1; }
            // Subtracts one per 499 frame already passed: 500 becomes 499, 1500 becomes 1498 and
            // 2500 becomes 2497.
            if (frameInt >= 1500) { thouExtra = 1 + (frameInt - 500) / 1000; }

            return frameInt - thouExtra;
        }

        public static int convertDropFrameIntToNonDrop(int frameInt)
        {
            int thouExtra = 0;
            if (frameInt >= 499 && frameInt < 1498) { thouExtra = 1; }
            // Inverse of the drop mapping, e.g. 599 maps back to 600 and 1498 to 1500: a drop frame
            // count has 999 frames a thousand.
            if (frameInt >= 1498) { thouExtra = 1 + (frameInt - 499) / 999; }

            return frameInt + thouExtra;
        }

        public static string convertIntToFiveDigitString(int frameInt)
        {
            string frame = frameInt.ToString();
            // Pads to five digits, e.g. 42 gives "00042"; longer strings are left as they are.
            while (frame.Length < 5) { frame = '0' + frame; }
            return frame;
        }

        public static int processFramesInFolder(string imageDirPath, string outputFolder = "", int startFrame = 0)
        {
            int frameNum;
            int output = 0;
            var imgDir = new System.IO.DirectoryInfo(imageDirPath);
            string dirName = imgDir.Name.ToUpper();
            string newDropName, newName;

            // The listing is taken in full before any file is renamed or deleted.
            var files = imgDir.EnumerateFiles().ToList();
            foreach (System.IO.FileInfo file in files)
            {
                if (file.ToString().Contains('-'))
                {
                    // For "shot-00123.exr" this gives "00123", which parses as 123.
                    string frameString = file.Name.Split('-').Last().Split('.')[0];
                    if (int.TryParse(frameString, out frameNum))
                    {
                        // Counts every parsed frame, dropped ones included.
                        output += 1;
                        frameNum += startFrame;

                        // Compares the last three of five digits; a six-digit number leaves four
                        // characters, so it is never dropped.
                        if (convertIntToFiveDigitString(frameNum).Substring(2) == "499")
                        {
                            // When copying, the dropped frame is simply not copied.
                            if (outputFolder == "") { file.Delete(); }
                             
                        }
                        else
                        {

                            newDropName = convertIntToFiveDigitString(convertFrameIntToDropFrame(frameNum));
                            // Uses the upper-cased folder name, e.g. frame 500 in folder "shot"
                            // becomes "SHOT-00499.exr".
                            newDropName = dirName + "-" + newDropName + file.Extension;

                            if (outputFolder == "") // Rename files
                            {
                                newName = file.Directory.FullName + "\\" + newDropName;
                                file.MoveTo(newName);
                            }

                            else // Copy to new folder
                            {
                                newName = outputFolder + '\\' + newDropName;
                                file.CopyTo(newName, true);
                            }

                        }

                    }
                }
            }

            return output;
        }

    }
}
