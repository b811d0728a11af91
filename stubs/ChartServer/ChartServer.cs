// Stands in for the web server of the chart pages (which draws them with ChartDirector, not rebuilt
// here): an HttpListener on 127.0.0.1 that answers GET and POST for a path with the file of that
// name from a folder, as it is, and 404 where the folder has none.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChartDirector
{
    public class ChartServer : IDisposable
    {
        private HttpListener listener = new HttpListener();
        private string folder;

        /// <summary>
        /// Starts serving the folder on a free port; Address tells where.
        /// </summary>
        public ChartServer(string folder)
        {
            this.folder = folder;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public Uri Address { get; private set; }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = Path.Combine(folder, context.Request.Url.AbsolutePath.Substring(1));
                    if (File.Exists(path))
                        context.Response.Close(File.ReadAllBytes(path), true);
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // closed while answering, or the client went away
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
