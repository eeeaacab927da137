/*
 * Watches folders and runs a command when matching files change. Main passes an optional first
 * argument as the config path to Run, which loads the triggers, starts a FileSystemWatcher for
 * each trigger whose folder exists, and then blocks on console input until 'q'. Watch attaches the
 * handler chosen by the trigger's event name. The handlers share static state: running skips
 * events while a command is executing, and lastFilename with lastEventTime drops repeated Changed
 * events. RunEvent starts the command with the file path and waits for it to exit.
 */
using System;
using System.IO;
using System.Security.Permissions;

using System.Diagnostics;

namespace SystemWatcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string path = null;
            if (args.Length > 0)
            {
                path = args[0];
            }
            SystemWatcher.Run(path);
        }
    }

internal class SystemWatcher
{
    /// <summary>
    /// Only the most recently created watcher is kept here, because each Watch call replaces it.
    /// </summary>
    private static FileSystemWatcher watcher;

    /// <summary>
    /// True while RunEvent's process is running; events that arrive meanwhile are only logged, not
    /// run.
    /// </summary>
    static bool running = false;
    static string lastFilename = "";

    /// <summary>
    /// Compared against TimeSpan.Ticks, where a tick is 100 ns, so 100000 ticks equal 10 ms.
    /// </summary>
    static int _interval = 100000;
    static DateTime lastEventTime;

    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public static void Run(string path = null)
    {
        LORVIVIO.TechArt.FileSystemWatcher.TriggerManager manager = new LORVIVIO.TechArt.FileSystemWatcher.TriggerManager();
        // A null path from Main keeps TriggerManager's default path.
        manager.LoadConfig(path);

        foreach (LORVIVIO.TechArt.FileSystemWatcher.Trigger t in manager.TriggerList)
        {
            // A trigger with no folder is skipped without a message, and a folder that does not
            // exist is logged as ignored.
            if (t.T_Folder != null)
            {
                if (Directory.Exists(t.T_Folder))
                {
                    SystemWatcher.Watch(t);
                }
                else
                {
                    Console.Write("[");
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Write("IGNORE");
                    Console.Write("]");
                    Console.ResetColor();
                    Console.WriteLine(String.Format("\t{0} does not exist, not watching", t.T_Folder));
                }
            }
        }

        Console.WriteLine("Press 'q' to quit the sample.");
        while (Console.Read() != 'q') ;
    }

    public static void Watch(LORVIVIO.TechArt.FileSystemWatcher.Trigger trigger)
    {
        watcher = new FileSystemWatcher();
        watcher.Path = trigger.T_Folder;

        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(String.Format("\n[WATCHING:]\t{0} for file types {1}", trigger.T_Folder, trigger.T_fileType));
        if (trigger.preEvent != null)
            Console.WriteLine(String.Format("[TRIGGER:]\tPre Event command: {0}, args: {1}", trigger.preEvent.Command, trigger.preEvent.Args));
        if (trigger.postEvent != null)
            Console.WriteLine(String.Format("[TRIGGER:]\tPost Event command: {0}, args: {1}", trigger.postEvent.Command, trigger.postEvent.Args));
        Console.ResetColor();

        // With LastAccess included, merely reading a matching file can also raise a Changed event.
        watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
           | NotifyFilters.FileName | NotifyFilters.DirectoryName;

        watcher.Filter = trigger.T_fileType;

        watcher.IncludeSubdirectories = trigger.T_subFolders;

        // Deleted is routed to OnChanged, whose ChangeType check acts only on Changed, so
        // deletions are only logged.
        switch(trigger.T_trigger)
        {
            case "Changed":
                watcher.Changed += (s, e) => OnChanged(s, e, trigger);
                break;
            case "Created":
                watcher.Created += (s, e) => OnCreated(s, e, trigger);
                break;
            case "Deleted":
                watcher.Deleted += (s, e) => OnChanged(s, e, trigger);
                break;
            case "Renamed":
                watcher.Renamed += (s, e) => OnRenamed(s, e, trigger);
                break;
        }

        watcher.EnableRaisingEvents = true;
    }

    // Define the event handlers.
    private static void RunEvent(LORVIVIO.TechArt.FileSystemWatcher.Trigger.Event triggerEvent, string fileName)
    {
        // A trigger without a PreEvent has no command to run.
        if (triggerEvent == null) { return; }

        running = true;
        string cmd = triggerEvent.Command;

        // File.Exists does not search PATH, so a bare program name such as "python" fails this
        // check and needs a full path.
        if (!File.Exists(cmd))
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(String.Format("Cmd {0} does not exists", cmd));
            running = false;
        }
        else
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(string.Format("{0:HH:mm:ss tt} {1} {2} {3}", DateTime.Now, triggerEvent.Command, triggerEvent.Args, fileName));
            Console.ResetColor();

            Process cutProc = new Process();
            ProcessStartInfo cutProcInfo = new ProcessStartInfo();
            cutProcInfo.FileName = cmd;
            // Args "-x" with a file named "a b.png" gives the argument text -x "a b.png", and the
            // quotes keep spaces in the path intact.
            cutProcInfo.Arguments = String.Format("{0} \"{1}\"", triggerEvent.Args, fileName);
            cutProc.StartInfo = cutProcInfo;
            cutProc.Start();
            // Blocks the watcher's event thread until the command exits, so running stays true for
            // the whole run.
            cutProc.WaitForExit();
            cutProc.Dispose();
            running = false;
        }
    }

    private static void OnChanged(object source, FileSystemEventArgs e, LORVIVIO.TechArt.FileSystemWatcher.Trigger trigger)
    {
        //file changed event is usally raised twice
        //each time the file is changed.
        //solution is to get the time and ignore second event 

        // Specify what is done when a file is changed, created, or deleted.
        Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);

        // A repeat event for the same path within _interval is dropped; a change after _interval
        // runs the command again.
        if (lastFilename != e.FullPath || (DateTime.Now - lastEventTime).Ticks > _interval)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                if (!running)
                    RunEvent(trigger.preEvent, e.FullPath);
                else
                {
                    Console.WriteLine("File: " + e.FullPath + " has been qued ");
                }
            }
            // The path and time are recorded even when the event is not a Changed event, so such
            // events also reset the repeat window.
            lastFilename = e.FullPath;
            lastEventTime = DateTime.Now;

        }
        else
        {
            //grab the time
            DateTime currentTime = DateTime.Now;
            TimeSpan span = currentTime - lastEventTime;

            //check for short interval
            if (span.Ticks > _interval)
            {
                lastFilename = "";
            }
        }
    }

    private static void OnCreated(object source, FileSystemEventArgs e, LORVIVIO.TechArt.FileSystemWatcher.Trigger trigger)
    {
        Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
        // Unlike OnChanged, this handler has no repeat filtering, so every Created event runs the
        // command unless one is already running.
        if (e.ChangeType == WatcherChangeTypes.Created)
        {
            if (!running)
                RunEvent(trigger.preEvent, e.FullPath);
            else
            {
                Console.WriteLine("File: " + e.FullPath + "has been qued ");
            }
        }
    }

    /// <summary>
    /// Renames are only logged; no command runs.
    /// </summary>
    private static void OnRenamed(object source, RenamedEventArgs e, LORVIVIO.TechArt.FileSystemWatcher.Trigger trigger)
    {
        // Specify what is done when a file is renamed.
        Console.WriteLine("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
    }
}
}
