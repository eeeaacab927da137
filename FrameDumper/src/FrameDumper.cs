/*
 * Drives one automated cutscene frame capture. Player.Run kills the game processes and relaunches
 * them through a batch file with a generated argument file, waits for the game to load, connects a
 * remote widget client, loads the named cutscene, sets the configured widgets and starts playback.
 * Widgets with a start frame are held back and applied during playback, timed by counting the
 * files that appear in the scene's capture folder. SetRagWidget turns each WidgetCmd into the
 * matching client write by reading the value's type from its text, while Game supplies process
 * lookup, window placement and synthetic mouse and keyboard input for picker clicks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using LORVIVIO.Rag.Clients;
using LORVIVIO.Rag.Contracts.Data;
using LORVIVIO.TechArt.Remote;




namespace FrameDumper
{
    /// <summary>
    /// Process and window control. Its screen size fields drive the conversion from pixels to
    /// absolute mouse units, so DetectScreenResolution should run before ClickGameWindow for clicks
    /// to land where intended on the real display.
    /// </summary>
    class Game
    {
        /// <summary>
        /// These are name prefixes, not full names: every running process whose name starts with
        /// one of them is killed before launch.
        /// </summary>
        static string[] gameProcNames = { "game_win64_", "SysTrayRfs", "rag" };
        static string launchBatPath = @"x:\gta5\titleupdate\dev_ng\game_win64_bankrelease.bat";
        /// <summary>
        /// Process snapshot replaced by each lookup; it is static, so every Game instance shares
        /// it.
        /// </summary>
        static Process[] sysProcList;
        static Process gameProcess;

        /// <summary>
        /// Pixel size of the primary screen, used to scale click coordinates. These defaults stay
        /// in place until DetectScreenResolution succeeds.
        /// </summary>
        int screenWidth = 2400;
        int screenHeight = 1800;


        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);
        [DllImport("user32.dll", SetLastError = true)]
        static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);
        /// <summary>
        /// Throws DllNotFoundException where shcore.dll is absent; DetectScreenResolution catches
        /// that.
        /// </summary>
        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(ProcessDPIAwareness value);

        enum ProcessDPIAwareness { ProcessDPIUnaware = 0, ProcessSystemDPIAware = 1, ProcessPerMonitorDPIAware = 2 }


        /// <summary>
        /// Takes one process snapshot and tests it against each prefix in turn. Kill errors, such
        /// as a process that has already exited or cannot be accessed, are swallowed so that one
        /// failure does not stop the rest.
        /// </summary>
        public void KillGameProcesses()
        {
            sysProcList = Process.GetProcesses();
            foreach (string procName in gameProcNames)
            {
                foreach (Process proc in sysProcList)
                {
                    if (proc.ProcessName.StartsWith(procName))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs KillGameProcesses first so the batch starts with no leftover processes matching the
        /// prefixes, then starts the batch and returns without waiting for it.
        /// </summary>
        public void LaunchGame()
        {
            KillGameProcesses();

            gameProcess = new Process();

            // Set on this process's own environment so the started batch inherits it; the variable
            // stays set for the rest of this run.
            Environment.SetEnvironmentVariable("RS_RTM_DISABLE", "true");

            ProcessStartInfo startInfo = new ProcessStartInfo(launchBatPath);
            startInfo.CreateNoWindow = true;

            gameProcess.StartInfo = startInfo;
            gameProcess.Start();
        }

        /// <summary>
        /// Returns the main window of the first process whose name starts with
        /// game_win64_bankrelease, or IntPtr.Zero when none is running. MainWindowHandle is also
        /// IntPtr.Zero while the process has no main window yet.
        /// </summary>
        public IntPtr GetGameHandle()
        {
            sysProcList = Process.GetProcesses();
            foreach (Process proc in sysProcList)
            {

                if (proc.ProcessName.StartsWith("game_win64_bankrelease"))
                {
                    return proc.MainWindowHandle;
                }
            }
            Console.WriteLine("Error: Game Process Not Found");
            return IntPtr.Zero;
        }

        public void MoveGameWindow()
        {
            IntPtr handle = GetGameHandle();
            // A zero handle means the game was not found, and both window calls are skipped.
            if (handle != IntPtr.Zero)
            {
                // Moves the window's top-left corner to screen position 0,0, the same origin that
                // ClickGameWindow's screen coordinates are measured from.
                SetWindowPos(handle, -1, 0, 0, 0, 0, 0x0001);
                SetForegroundWindow(handle);
            }
        }
        /// <summary>
        /// Per-monitor DPI awareness is set before Screen bounds are read, so the width and height
        /// come back in physical pixels rather than scaled ones. Returns false, and keeps the
        /// previous size, only when shcore.dll cannot be loaded.
        /// </summary>
        public bool DetectScreenResolution()
        {
            try
            {
                SetProcessDpiAwareness(ProcessDPIAwareness.ProcessPerMonitorDPIAware);
                
                screenWidth = Screen.PrimaryScreen.Bounds.Width;
                screenHeight = Screen.PrimaryScreen.Bounds.Height;

                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a pixel position to the 0–65535 range that absolute mouse_event moves use, scaling
        /// by the stored screen size with integer division. Example at 2400x1800: (1200, 900) gives
        /// 1200*65535/2400 = 32767 and 900*65535/1800 = 32767, the centre of the screen.
        /// </summary>
        public Tuple<uint, uint> ConvertPixelIntsToMouseInts(int xPos, int yPos)
        {
            uint panelXpos = Convert.ToUInt32(xPos * 65535 / screenWidth);
            uint panelYpos = Convert.ToUInt32(yPos * 65535 / screenHeight);

            return Tuple.Create(panelXpos, panelYpos);
        }

        /// <summary>
        /// Clicks the left button with left Control held at a screen pixel position. The steps are
        /// an absolute move, a half-second pause, Control down, button down, button up and Control
        /// up, in that order, so the input arrives as a Control+click at the new position.
        /// </summary>
        public void ClickGameWindow(int xPos, int yPos)
        {
            Tuple<uint, uint> mouseCoords = ConvertPixelIntsToMouseInts(xPos, yPos);

            const int MOUSEEVENTF_ABSOLUTE = 0x8000;
            const int MOUSEEVENTF_MOVE = 0x0001;
            const int MOUSEEVENTF_LEFTDOWN = 0x00000002;
            const int MOUSEEVENTF_LEFTUP = 0x00000004;
            const byte SCAN_LCONTROL = 0x1D;
            const byte VK_LCONTROL = 0xA2;
            const int KEYEVENTF_EXTENDEDKEY = 0x0001;
            const int KEYEVENTF_KEYUP = 0x0002;

            mouse_event(MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE, mouseCoords.Item1, mouseCoords.Item2, 0, 0);
            Thread.Sleep(500);
            keybd_event(VK_LCONTROL, SCAN_LCONTROL, KEYEVENTF_EXTENDEDKEY, 0);
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
            keybd_event(VK_LCONTROL, SCAN_LCONTROL, KEYEVENTF_KEYUP, 0);
        }
    }

    /// <summary>
    /// Static state shared across the run: Run sets the connection and the client, and SetRagWidget
    /// and ResetConnection reuse them together with the single Game instance.
    /// </summary>
    public static class Player
    {
        /// <summary>
        /// Frames are counted in frameRoot/sceneName while playback runs.
        /// </summary>
        static string frameRoot = @"x:/framecap";
        /// <summary>
        /// Waits are in milliseconds. The second and third command-line arguments replace
        /// loadGameWait and loadSceneWait.
        /// </summary>
        static int launchWait = 10000;
        static int loadGameWait = 90000;
        static int loadSceneWait = 20000;

        static string sceneName;

        static Game gameManager = new Game();

        static LORVIVIO.TechArt.Remote.Remote remoteConnection;
        static LORVIVIO.Rag.Clients.WidgetClient ragClient;

        /// <summary>
        /// Replaces the connection after a failed widget write. It disposes the old connection,
        /// opens a new one and reassigns ragClient, so later calls use the new client. It needs Run
        /// to have created remoteConnection first.
        /// </summary>
        public static void ResetConnection()
        {
            remoteConnection.Dispose();
            remoteConnection = new LORVIVIO.TechArt.Remote.Remote();
            remoteConnection.EnsureConnection();
            ragClient = remoteConnection.initClient();

        }

        /// <summary>
        /// The leading carriage return moves the cursor to column zero before the message is
        /// written. The colour is reset afterwards so later plain output keeps the default colour.
        /// </summary>
        public static void PrintColor(string msgTxt, ConsoleColor msgColor)
        {
            Console.ForegroundColor = msgColor;
            Console.WriteLine("\r" + msgTxt);
            Console.ResetColor();
        }

        /// <summary>
        /// Arguments are the scene name, then optional load-game and load-scene waits in
        /// milliseconds; int.Parse throws on a wait that is not a number. Settings load before the
        /// launch because LoadConfig can add or drop launch arguments, and WriteArgs then writes
        /// them for the game to read.
        /// </summary>
        public static void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Error: Missing command args.");
                Console.WriteLine("Usage: FrameDumper.exe bou1_ext_p1_t07");
            }
            else
            {
                if (args.Length >= 1)
                {
                    sceneName = args[0];
                }
                if (args.Length >= 2)
                {
                    loadGameWait = int.Parse(args[1]);
                }
                if (args.Length >= 3)
                {
                    loadSceneWait = int.Parse(args[2]);
                }

                // Folder whose file count is read during playback; Directory.GetFiles throws if
                // the folder does not exist.
                string outputFolder = String.Format("{0}/{1}", frameRoot, sceneName);

                Settings settings = new Settings();

                settings.LoadArgs();
                settings.LoadConfig(sceneName);



                // Selects the named cutscene. Start "0" and delay "0.0" make it apply immediately
                // with no wait afterwards.
                WidgetCmd openCutsceneWidget = settings.CreateWidgetFromStrings(
                    "Cut Scene Debug/Cut Scenes",
                    sceneName,
                    "0",
                    "0.0");

                // The empty value makes SetRagWidget press this widget as a button.
                WidgetCmd playCutsceneWidget = settings.CreateWidgetFromStrings(
                    "Cut Scene Debug/Start or End Selected Cut scene",
                    "",
                    "0",
                    "0.0");



                // The total wait is loadGameWait; with the defaults that is 10000 plus 80000
                // milliseconds. A loadGameWait below launchWait skips the second wait.
                settings.WriteArgs();
                gameManager.LaunchGame();
                Thread.Sleep(launchWait);

                //wait for game to load further files
                Thread.Sleep(Math.Max(0, loadGameWait - launchWait));

                //network setup
                remoteConnection = new LORVIVIO.TechArt.Remote.Remote();
                // The connection is attempted only after the full load wait, and a failure ends
                // the run.
                bool remoteSuccess = remoteConnection.EnsureConnection();

                if (!remoteSuccess)
                {
                    PrintColor(String.Format("Error: Unable to connect to Rag after {0} seconds. Capture failed.", loadGameWait / 1000), ConsoleColor.Red);
                    return;
                }

                ragClient = remoteConnection.initClient();

                //widget setup before loading scene
                SetMacroWidget(settings.macroDict, "SYSTEM:BANKS");

                //load required banks if they are not already loaded
                ragClient.AddBankReference("Cut Scene Debug");
                ragClient.AddBankReference("Renderer/Portals/Entity Sets");
                ragClient.AddBankReference("Renderer/Portals/MLO debug");
                ragClient.AddBankReference("Renderer/Mesh Palette Tinting");
                ragClient.AddBankReference("Objects/Doors");

                // Opens and then starts the cutscene, then waits loadSceneWait for it to load.
                SetRagWidget(openCutsceneWidget);
                SetRagWidget(playCutsceneWidget);
                Thread.Sleep(loadSceneWait);

                //start playback
                ragClient.PressVCRButton("Cut Scene Debug/Current Scene/Play Back/Playback", VCRButton.Pause);
                // Waits one second after pausing playback, before the reload macro and the
                // pre-scene widgets are applied.
                Thread.Sleep(1000);

                SetMacroWidget(settings.macroDict, "SYSTEM:RELOAD");

                //separate the control list between pre-scene widgets and post-scene widgets

                var postSceneWidgetCmd = new System.Collections.Generic.List<WidgetCmd>();

                // Widgets with a start of zero or less are written now, while playback is paused;
                // the rest wait for their frame. Example: Start 0 is applied here, while Start 12
                // goes to the post-scene list.
                foreach (var widget in settings.sceneWidgets)
                {
                    if (widget.WidgetStart <= 0)
                    {
                        SetRagWidget(widget);
                    }
                    else
                    {
                        postSceneWidgetCmd.Add(widget);
                    }
                }

                // Playback resumes only after every pre-scene widget has been written.
                ragClient.PressVCRButton("Cut Scene Debug/Current Scene/Play Back/Playback", VCRButton.Play);

                var postSceneClearList = new System.Collections.Generic.List<WidgetCmd>();

                //set post-scene widgets
                while (postSceneWidgetCmd.Count > 0)
                {
                    // The number of files written so far counts as the number of frames captured.
                    // The loop re-reads it without pausing until every post-scene widget has
                    // fired.
                    int frameCount = System.IO.Directory.GetFiles(outputFolder).Length;

                    foreach (var widget in postSceneWidgetCmd)
                    {
                        // A widget fires once the next frame to be written is its start frame or
                        // later. Example: Start 5 fires once 4 files exist and is printed as frame
                        // 5. Several widgets can fire in the same pass.
                        if (frameCount >= widget.WidgetStart - 1)
                        {
                            PrintColor(String.Format("Post widget: {0} ({1}) {2}",
                                frameCount + 1, widget.WidgetName.Split('/').Last(), widget.WidgetValue), ConsoleColor.Cyan);

                            SetRagWidget(widget);
                            postSceneClearList.Add(widget);
                        }
                    }
                    // Removal happens after the scan because changing a list inside its own
                    // foreach would throw.
                    foreach (var widget in postSceneClearList)
                    {
                        postSceneWidgetCmd.Remove(widget);
                    }
                    postSceneClearList.Clear();
                }

                // The original args file is restored only after every post-scene widget has fired.
                // ReadLine then keeps the console open until Enter is pressed.
                remoteConnection.Dispose();
                settings.RestoreArgs();
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Applies a macro's widgets in config order. An unknown macro name only prints a warning;
        /// this also covers macros that LoadConfig dropped for having no widgets.
        /// </summary>
        static void SetMacroWidget(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<WidgetCmd>> macroDict, string macroName)
        {
            if (!macroDict.ContainsKey(macroName))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(String.Format("Warning: No widgets found for macro {0}.", macroName));
                Console.ResetColor();
                return;
            }

            var widgetCmdList = macroDict[macroName];
            foreach (var widgetCmd in widgetCmdList)
            {
                SetRagWidget(widgetCmd);
            }
        }

        /// <summary>
        /// Writes one WidgetCmd through the client, choosing the write from the widget's path and
        /// the form of its value. An empty value presses a button, true or false writes a bool, a
        /// number with a dot writes a float, a whole number writes an int, three comma-separated
        /// numbers write a vector, and anything else is written as a string. After a successful
        /// write it waits WidgetDelay milliseconds and then syncs.
        /// </summary>
        static void SetRagWidget(WidgetCmd widget)
        {
            //if picker click coords are passed, use gameManager class make the click
            if (widget.WidgetName == "Picker/Enable Picker With Default Settings")
            {
                // Enabling the picker also moves the game window to the origin, brings it to the
                // front and refreshes the screen size, ready for later PICKER CLICK entries. The
                // widget itself is then written normally below.
                gameManager.MoveGameWindow();
                bool detectSuccess = gameManager.DetectScreenResolution();
                if (!detectSuccess)
                {
                    PrintColor("Warning: Screen resolution could not be detected - defaulting to 1600x1200.", ConsoleColor.Yellow);
                }
            }

            // PICKER CLICK is handled here rather than sent as a widget. Its value is "x,y" in
            // screen pixels, for example "1200,900". It returns before the existence check, the
            // delay and the sync.
            if (widget.WidgetName == "PICKER CLICK")
            {
                bool clickSuccess = false;
                var clickStrings = widget.WidgetValue.Split(',');

                if (clickStrings.Length == 2)
                {
                    int xPos, yPos;
                    if (int.TryParse(clickStrings[0], out xPos) && int.TryParse(clickStrings[1], out yPos))
                    {
                        clickSuccess = true;
                        gameManager.ClickGameWindow(xPos, yPos);
                    }
                }

                if (!clickSuccess)
                {
                    PrintColor(String.Format("Error: Picker Click value: {0} could not be read. Skipping.", widget.WidgetValue), ConsoleColor.Red);
                }

                return;
            }

            //tests if widget exists, ignores and reports if it doesn't.
            bool widgetExists = ragClient.WidgetExists(widget.WidgetName);

            // A missing widget is skipped with no delay and no sync.
            if (!widgetExists)
            {
                PrintColor(String.Format("Warning: Could not find widget '{0}'", widget.WidgetName), ConsoleColor.Yellow);
                return;
            }



            //set button widgets
            if (widget.WidgetValue == null || widget.WidgetValue == "")
            {
                try
                {
                    ragClient.PressButton(widget.WidgetName);
                }
                catch (Exception)
                {
                    // Every write failure takes the same path: it reports the error, rebuilds the
                    // connection and returns without the delay or the sync.
                    PrintColor(String.Format("Error: Button widget '{0}' could not be toggled. Skipping",
                        widget.WidgetName), ConsoleColor.Red);
                    ResetConnection();
                    return;
                }
            }

            //set boolean widgets
            else if (widget.WidgetValue.ToLower() == "true" || widget.WidgetValue.ToLower() == "false")
            {
                try
                {
                    bool boolValue;
                    // The case-insensitive check above ensures this parse succeeds; for example,
                    // "TRUE" gives true.
                    bool.TryParse(widget.WidgetValue, out boolValue);
                    ragClient.WriteBoolWidget(widget.WidgetName, boolValue);
                }
                catch (Exception)
                {
                    PrintColor(String.Format("Error: Bool widget '{0}' could not write value '{1}'. Skipping",
                        widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                    ResetConnection();
                    return;
                }
            }
            //set float widgets
            else if (float.TryParse(widget.WidgetValue, out float floatValue) && widget.WidgetValue.Contains("."))
            {
                try
                {
                    // Reached only when the value parses as a float and also contains a dot, so
                    // "5" falls through to the int branch while "5.0" is written here.
                    ragClient.WriteFloatWidget(widget.WidgetName, floatValue);
                }
                catch (Exception)
                {
                    PrintColor(String.Format("Error: Float widget '{0}' could not write value '{1}'. Skipping",
                        widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                    ResetConnection();
                    return;
                }
            }
            //set int widgets
            else if (int.TryParse(widget.WidgetValue, out int intValue))
            {
                try
                {
                    // Handles whole numbers without a dot, such as "5" or "-3".
                    ragClient.WriteIntWidget(widget.WidgetName, intValue);
                }
                catch (Exception)
                {
                    PrintColor(String.Format("Error: Interger widget '{0}' could not write value '{1}'. Skipping",
                        widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                    ResetConnection();
                    return;
                }
            }
            //set vector widgets
            else if (widget.WidgetValue.GetType() == typeof(string))
            {
                // vectorSuccess ends true only if all three parts parse, because any failure
                // resets it and stops the loop. Example: "1,2,3" becomes a vector, and "red" or
                // "1,2" skip the loop and are written as strings. "1,x,3" prints an error and is
                // then also written as a string.
                bool vectorSuccess = false;

                var vectorValues = new float[3];
                var vectorStrings = widget.WidgetValue.Split(',');

                if (vectorStrings.Length == 3)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        if (float.TryParse(vectorStrings[i], out floatValue))
                        {
                            vectorValues[i] = floatValue;
                            vectorSuccess = true;
                        }
                        else
                        {
                            vectorSuccess = false;
                            PrintColor(String.Format("Error: Widget '{0}' seemed to be a vector, but it's value '{1}' could not be read. Skipping.",
                                widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                            break;
                        }
                    }
                }

                //write vector widget if all 3 strings successfully became floats
                if (vectorSuccess)
                {
                    var vectorValue = new LORVIVIO.Base.Math.Vector3f(vectorValues);

                    try
                    {
                        ragClient.WriteVector3Widget(widget.WidgetName, vectorValue);
                    }
                    catch (Exception)
                    {
                        PrintColor(String.Format("Error: Vector widget '{0}' could not write value '{1}'. Skipping.",
                        widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                        ResetConnection();
                        return;
                    }
                }
                else //write string widget if '3 floats' widget=value isn't found
                {
                    try
                    {
                        // Also reached for any value that is not three numbers, such as a combo
                        // box entry.
                        ragClient.WriteStringWidget(widget.WidgetName, widget.WidgetValue);
                    }
                    catch (Exception)
                    {
                        PrintColor(String.Format("Error: Combo Box widget '{0}' could not write value '{1}'. Skipping",
                            widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                        ResetConnection();
                        return;
                    }
                }
            }
            else
            {
                PrintColor(String.Format("Error: Widget '{0}' was found but it's value '{1}' could not be determined.",
                    widget.WidgetName, widget.WidgetValue), ConsoleColor.Red);
                return;
            }

            //wait after changing widgets if a delay is specified, and send a sync command
            if (widget.WidgetDelay != 0)
            {
                // WidgetDelay is in milliseconds; Settings converts it from the seconds given in
                // the config.
                Thread.Sleep(widget.WidgetDelay);
            }
            // Sent after every successful write, whether or not a delay was set.
            ragClient.SendSyncCommand(0);
        }
    }
}
