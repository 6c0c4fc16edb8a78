// Stand-in for Firebase storage, compiled into the tests (README): an HttpListener on 127.0.0.1
// that serves a folder in the storage's URL shape, /v0/b/BUCKET/o/ESCAPED-PATH?alt=media from
// FOLDER/BUCKET/PATH, and answers 404 for what is not there. Registering the storage address with
// WebRequest is the setting that points the fixed host at this machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PeldaRia.Tests
{
    sealed class StorageServer : IDisposable
    {
        const string Storage = "https://firebasestorage.googleapis.com/";
        static volatile StorageServer active;

        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        readonly int port;
        int requests;

        // Requests for the storage address go to whichever server was started last.
        static StorageServer() { WebRequest.RegisterPrefix(Storage, new ToThisMachine()); }

        public StorageServer(string folder)
        {
            this.folder = folder;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            active = this;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Requests { get { return requests; } }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }   // stopped
                Interlocked.Increment(ref requests);
                // RawUrl keeps the path's %2F as sent, so the object name is one segment.
                var url = context.Request.RawUrl;
                var parts = url.Split('?')[0].Split('/');
                string file = null;
                if (parts.Length == 6 && parts[1] == "v0" && parts[2] == "b" && parts[4] == "o" && url.EndsWith("?alt=media"))
                    file = Path.Combine(folder, parts[3], Uri.UnescapeDataString(parts[5]));
                using (var response = context.Response)
                {
                    if (file == null || !File.Exists(file)) { response.StatusCode = 404; continue; }
                    var bytes = File.ReadAllBytes(file);
                    response.ContentLength64 = bytes.Length;
                    try { response.OutputStream.Write(bytes, 0, bytes.Length); }
                    catch (Exception) { }   // the client stopped reading
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        sealed class ToThisMachine : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var request = WebRequest.CreateHttp("http://127.0.0.1:" + active.port + uri.PathAndQuery);
                request.Proxy = null;
                return request;
            }
        }
    }
}
