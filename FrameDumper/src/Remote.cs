using System;
using System.Net.Sockets;
using System.Threading;

using LORVIVIO.Rag.Clients;

namespace LORVIVIO.TechArt.Remote
{
    /// <summary>
    /// The connection to the Rag widget server of the game running on this machine. One instance
    /// holds one connection; a broken one is replaced with a new instance.
    /// </summary>
    public class Remote : IDisposable
    {
        const string ragHost = "localhost";
        const int ragPort = 2000;

        /// <summary>
        /// The game has already had its load wait, so only a few tries a second apart are made
        /// before the connection is given up.
        /// </summary>
        const int connectTries = 3;

        private TcpClient m_client;

        public bool EnsureConnection()
        {
            for (int i = 0; i < connectTries; ++i)
            {
                try
                {
                    m_client = new TcpClient(ragHost, ragPort);
                    return true;
                }
                catch (SocketException)
                {
                    Thread.Sleep(1000);
                }
            }
            return false;
        }

        public WidgetClient initClient()
        {
            return new WidgetClient(m_client.GetStream());
        }

        public void Dispose()
        {
            if (m_client != null)
            {
                m_client.Close();
            }
        }
    }
}
