// Stand-in for the game build and its Rag widget server, which can't be had here: a plain program
// that lets FrameDumper run. It prints the args.txt of its folder and RS_RTM_DISABLE, serves Rag
// calls on loopback for the widgets listed in widgets.txt, writes empty placeholder frames while
// the cut scene plays, and exits once playback is over and no client is connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Game
{
    class Program
    {
        const int ragPort = 2000;
        const string playbackWidget = "Cut Scene Debug/Current Scene/Play Back/Playback";
        const string sceneWidget = "Cut Scene Debug/Cut Scenes";
        const int sceneFrames = 10;
        const int frameTime = 200;

        static Dictionary<string, string> widgetKinds;
        static string sceneName = "";
        static int clients = 0;
        static bool playedOut = false;
        static object stateLock = new object();

        static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Console.WriteLine("Game args: " + String.Join(" ", File.ReadAllLines(Path.Combine(folder, "args.txt"))));
            Console.WriteLine("Game RS_RTM_DISABLE=" + Environment.GetEnvironmentVariable("RS_RTM_DISABLE"));

            // One widget a line: its kind, a space, then its path.
            widgetKinds = File.ReadAllLines(Path.Combine(folder, "widgets.txt"))
                .Where(line => line.Contains(' ') && !line.StartsWith("#"))
                .ToDictionary(line => line.Substring(line.IndexOf(' ') + 1), line => line.Substring(0, line.IndexOf(' ')));

            var listener = new TcpListener(IPAddress.Loopback, ragPort);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                lock (stateLock)
                {
                    clients += 1;
                }
                Console.WriteLine("Game Rag client connected");
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split('\t');
                    string answer = Answer(words);
                    Console.WriteLine("Rag {0}: {1}", answer, String.Join(" | ", words));
                    writer.WriteLine(answer);
                }
            }
            catch (IOException)
            {
                // The client dropped the connection.
            }
            client.Close();
            lock (stateLock)
            {
                clients -= 1;
                ExitWhenDone();
            }
        }

        /// <summary>
        /// A write is refused when the widget is missing or of another kind than the call writes.
        /// </summary>
        static string Answer(string[] words)
        {
            string command = words[0];
            string path = words.Length > 1 ? words[1] : "";
            string kind;
            bool exists = widgetKinds.TryGetValue(path, out kind);

            if (command == "exists")
            {
                return "OK " + exists;
            }
            if (command == "sync" || command == "bank")
            {
                return "OK";
            }
            if (!exists || kind != command)
            {
                return String.Format("ERR no {0} widget '{1}'", command, path);
            }

            if (path == sceneWidget)
            {
                sceneName = words[2];
            }
            if (path == playbackWidget && words[2] == "Play")
            {
                Play();
            }
            return "OK";
        }

        /// <summary>
        /// The frame folder is made before Play is answered, since FrameDumper counts its files
        /// straight after; the frames follow one at a time.
        /// </summary>
        static void Play()
        {
            string frameFolder = "x:/framecap/" + sceneName;
            Directory.CreateDirectory(frameFolder);
            new Thread(() =>
            {
                for (int frame = 1; frame <= sceneFrames; ++frame)
                {
                    Thread.Sleep(frameTime);
                    // Told before it is written, so it comes before anything FrameDumper does on it.
                    string frameName = String.Format("{0}-{1:D5}.png", sceneName, frame);
                    Console.WriteLine("Game frame " + frameName);
                    File.WriteAllBytes(Path.Combine(frameFolder, frameName), new byte[0]);
                }
                lock (stateLock)
                {
                    playedOut = true;
                    ExitWhenDone();
                }
            }).Start();
        }

        static void ExitWhenDone()
        {
            if (playedOut && clients == 0)
            {
                Console.WriteLine("Game playback over, exiting.");
                Environment.Exit(0);
            }
        }
    }
}
