using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Security.Tests
{
    /// <summary>
    /// The central server for a test: answers POST /api/agent/&lt;path&gt; from Answers (else {})
    /// and records each request as "path body".
    /// </summary>
    public class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        public readonly int Port;

        public TestServer() : this(FreePort())
        {
        }

        public TestServer(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Points the registry's server settings at this server.
        /// </summary>
        public void Register()
        {
            TestHost.SeedRegistry(Port);
        }

        public List<string> RequestsTo(string path)
        {
            List<string> found = new List<string>();
            lock (Requests)
            {
                foreach (string request in Requests)
                {
                    if (request.StartsWith("/api/agent/" + path + " "))
                    {
                        found.Add(request.Substring(path.Length + 12));
                    }
                }
            }
            return found;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                lock (Requests)
                {
                    Requests.Add(path + " " + body);
                }
                string answer;
                if (!Answers.TryGetValue(path.Replace("/api/agent/", ""), out answer))
                {
                    answer = "{}";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
