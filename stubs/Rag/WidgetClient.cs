// Stand-in for the game's Rag client library, which can't be had here: only the members that
// FrameDumper calls. Each call goes as one line of tab-separated words over the loopback
// connection that LORVIVIO.TechArt.Remote opens to the game, and the game's one-line answer comes
// back: "OK", with a result where the call has one, or "ERR" and why.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LORVIVIO.Rag.Clients
{
    public class WidgetClient
    {
        private StreamReader m_reader;
        private StreamWriter m_writer;

        public WidgetClient(Stream connection)
        {
            m_reader = new StreamReader(connection);
            m_writer = new StreamWriter(connection) { AutoFlush = true };
        }

        /// <summary>
        /// Sends one call and returns the result of the game's answer. A call the game refuses, or
        /// a connection the game has closed, throws.
        /// </summary>
        private string Call(string command, params object[] words)
        {
            var line = words.Select(word => Convert.ToString(word, CultureInfo.InvariantCulture)).Prepend(command);
            m_writer.WriteLine(string.Join("\t", line));

            string answer = m_reader.ReadLine();
            if (answer == null || !answer.StartsWith("OK"))
            {
                throw new InvalidOperationException(String.Format("Rag refused {0}: {1}", command, answer ?? "connection closed"));
            }
            return answer.Substring(2).Trim();
        }

        public bool WidgetExists(string path)
        {
            return Call("exists", path) == "True";
        }

        public void PressButton(string path)
        {
            Call("button", path);
        }

        public void WriteBoolWidget(string path, bool value)
        {
            Call("bool", path, value);
        }

        public void WriteFloatWidget(string path, float value)
        {
            Call("float", path, value);
        }

        public void WriteIntWidget(string path, int value)
        {
            Call("int", path, value);
        }

        public void WriteVector3Widget(string path, LORVIVIO.Base.Math.Vector3f value)
        {
            Call("vector", path, String.Join(",", new[] { value.X, value.Y, value.Z }.Select(f => f.ToString(CultureInfo.InvariantCulture))));
        }

        public void WriteStringWidget(string path, string value)
        {
            Call("string", path, value);
        }

        public void SendSyncCommand(int id)
        {
            Call("sync", id);
        }

        public void AddBankReference(string bankPath)
        {
            Call("bank", bankPath);
        }

        public void PressVCRButton(string path, LORVIVIO.Rag.Contracts.Data.VCRButton button)
        {
            Call("vcr", path, button);
        }
    }
}

namespace LORVIVIO.Rag.Contracts.Data
{
    public enum VCRButton
    {
        Play,
        Pause
    }
}

namespace LORVIVIO.Base.Math
{
    public class Vector3f
    {
        public float X, Y, Z;

        public Vector3f(float[] values)
        {
            X = values[0];
            Y = values[1];
            Z = values[2];
        }
    }
}
