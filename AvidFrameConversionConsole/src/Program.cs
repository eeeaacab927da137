/*
 * Reads a source image folder and the optional -output= and -startFrame= arguments, checks them,
 * and passes them to DropFrame.processFramesInFolder, then prints the frame count it returns.
 * Arguments are first copied into local strings. Validation then collects every problem into one
 * error string so all of them are reported together. Processing runs only when that string stays
 * empty, and every path ends by waiting for Enter.
 */
using System;

namespace AvidFrameConversionConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            string imageFolder = "";
            string outputFolder = "";
            string startFrameString = "";
            int startFrame = 0;
            string errorMessage = "";
            int framesProcssed = 0;

            Console.WriteLine("=== AVID FRAME CONVERSION ===\n");

            // Zero arguments, or more than the folder plus two options, shows the help text
            // instead of processing.
            if (args.Length == 0 || args.Length > 3)
            {
                Console.WriteLine("=Help Info=\n" +
                                  "Summary: Converts a folder of images to dropframe (30fps to 29.97fps). A seperate output folder and startframe override can alo be specified.\n" +
                                  "Usage: AvidFrameConversionConsole.exe sourceImageFolder -output=someFolder -startFrame=someNumber");
            }
            else
            {
                imageFolder = args[0];
                
                //Additional parameters
                for (int i = 1; i < args.Length; ++i)
                {
                    // A value that itself contains '=' splits into more than two pieces and fails
                    // the length check below, so "-output=a=b" is ignored.
                    string[] paramaterSet = args[i].Split('=');

                    
                    if (paramaterSet.Length == 2)
                    {
                        // Lower-casing makes option names case-insensitive, so "-startFrame"
                        // matches "-startframe". Unknown names fall through, and a repeated option
                        // keeps its last value.
                        switch (paramaterSet[0].ToLower())
                        {
                            case "-output":
                                outputFolder = paramaterSet[1];
                                break;
                            case "-startframe":
                                startFrameString = paramaterSet[1];
                                break;
                        }

                    }
                }

                //Input Error check.
                if (!System.IO.Directory.Exists(imageFolder))
                {
                    Console.WriteLine("Error: The specified image folder below doesn't exist.\n" + imageFolder);
                }
                else
                {
                    // An empty outputFolder means no output folder was given, and it is passed on
                    // as "" unchanged.
                    if (outputFolder != "" && !System.IO.Directory.Exists(outputFolder))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(outputFolder);
                        }
                        catch
                        {
                            errorMessage += "Error: outputFolder below doesn't exist, and couldn't be created.\n" + outputFolder + "\n";
                        }
                    }

                    if (startFrameString != "")
                    {
                        try
                        {
                            // int.Parse throws on text such as "12a" or a number beyond the int
                            // range, and the catch turns that into a message. With no option,
                            // startFrame stays 0.
                            startFrame = int.Parse(startFrameString);
                        }
                        catch
                        {
                            errorMessage += "Error: Invalid startFrame below.\n" + startFrameString + "\n";
                        }
                    }


                    //Final check before actual processing.
                    if (errorMessage != "")
                    {
                        Console.WriteLine("There was an error with the input provided.\n" + errorMessage);
                    }
                    else
                    {
                        //Process, could be the biggest time sink.
                        Console.WriteLine("Converting images to dropframe, should only take a few seconds...");
                        framesProcssed = LORVIVIO.TechArt.AvidFrameConversion.DropFrame.processFramesInFolder(imageFolder, outputFolder, startFrame);
                        Console.WriteLine(String.Format("Finished. Processed {0} frames.", framesProcssed));
                    }
                }
            }

            // Pausing keeps the console window open so the result or error stays visible.
            Console.WriteLine("Press enter to exit.");
            Console.ReadLine();
        }
    }
}
