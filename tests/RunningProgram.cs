using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One of the project's programs, started from its build folder under Mono with
    /// MONO_IOMAP=all as the README starts it, with its output gathered.
    /// </summary>
    sealed class RunningProgram
    {
        static readonly string binFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

        readonly Process m_process = new Process();
        readonly StringBuilder m_output = new StringBuilder();

        /// <summary>
        /// The command is "mono", or a launcher such as xvfb-run followed by its own words and
        /// "mono"; the program's path and arguments come after it.
        /// </summary>
        public RunningProgram(string program, string[] arguments, string workFolder, string[] environment = null, params string[] command)
        {
            if (command.Length == 0)
            {
                command = new[] { "mono" };
            }
            string exe = Path.Combine(binFolder, program, program + ".exe");
            var words = command.Skip(1).Concat(new[] { exe }).Concat(arguments);

            m_process.StartInfo = new ProcessStartInfo(command[0], String.Join(" ", words.Select(w => "\"" + w + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workFolder,
            };
            m_process.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string pair in environment ?? new string[0])
            {
                m_process.StartInfo.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }
            m_process.OutputDataReceived += (s, e) => Gather(e.Data);
            m_process.ErrorDataReceived += (s, e) => Gather(e.Data);
            m_process.Start();
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        /// <summary>
        /// Runs a program to its end with no standard input and returns what it printed.
        /// </summary>
        public static string Run(string program, string workFolder, params string[] arguments)
        {
            return new RunningProgram(program, arguments, workFolder).Finish();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string Output
        {
            get { lock (m_output) { return m_output.ToString(); } }
        }

        void Gather(string line)
        {
            if (line != null)
            {
                lock (m_output) { m_output.AppendLine(line); }
            }
        }

        public void WaitFor(string text, int times = 1)
        {
            for (int i = 0; i < 600 && Count(text) < times; ++i)
            {
                Thread.Sleep(100);
            }
            Assert.True(Count(text) >= times, "Not printed " + times + " times: " + text + "\n" + Output);
        }

        int Count(string text)
        {
            return Output.Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        public void Type(string line)
        {
            m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        /// <summary>
        /// Closes standard input, and waits for the program and for all that it started and that
        /// still writes to its output.
        /// </summary>
        public string Finish()
        {
            m_process.StandardInput.Close();
            Assert.True(m_process.WaitForExit(120000), "The program did not end:\n" + Output);
            m_process.WaitForExit();
            return Output;
        }
    }
}
