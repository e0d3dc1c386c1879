// Stand-in for the plug-in depot (http://depot.example/plugindepot/), which can't be had here: a plain
// HTTP file server over one folder, bound to 127.0.0.1 on a free port. Each file is served with its
// bytes as they are; what is not there gets 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Serves files from one folder over HTTP on a free loopback port; a background thread answers
    /// requests one at a time until Dispose closes the listener, making GetContext throw and ending
    /// the loop.
    /// </summary>
    class DepotServer : IDisposable
    {
        HttpListener m_Listener = new HttpListener();
        string m_Folder;

        public Uri Url { get; private set; }

        public DepotServer(string Folder)
        {
            m_Folder = Path.GetFullPath(Folder);

            TcpListener PortFinder = new TcpListener(IPAddress.Loopback, 0);
            PortFinder.Start();
            int Port = ((IPEndPoint)PortFinder.LocalEndpoint).Port;
            PortFinder.Stop();

            Url = new Uri(String.Format("http://127.0.0.1:{0}/", Port));
            m_Listener.Prefixes.Add(Url.AbsoluteUri);
            m_Listener.Start();

            Thread ServeThread = new Thread(Serve);
            ServeThread.IsBackground = true;
            ServeThread.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext Context;

                try
                {
                    Context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string FilePath = Path.GetFullPath(Path.Combine(m_Folder, Uri.UnescapeDataString(Context.Request.Url.AbsolutePath.TrimStart('/'))));

                if (FilePath.StartsWith(m_Folder + Path.DirectorySeparatorChar) && File.Exists(FilePath))
                {
                    byte[] Bytes = File.ReadAllBytes(FilePath);
                    Context.Response.ContentLength64 = Bytes.Length;
                    Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                }
                else
                {
                    Context.Response.StatusCode = 404;
                }

                Context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
