// Stand-in for the central server (not rebuilt here): it answers each /api/agent/... path with
// the JSON file that the person running it wrote for that path, answers {} where there is none,
// and logs every request as one JSON line.
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Program
    {
        /// <summary>
        /// Server [dataFolder [logFile]]: listens on the registry's ServerName:Port; the answer to
        /// POST /api/agent/a/b is the file dataFolder/a/b.json. Defaults: ../server (beside bin)
        /// and ../logs/server.log.
        /// </summary>
        public static void Main(string[] args)
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";
            string host = (string)Registry.GetValue(key, "ServerName", null) ?? "localhost";
            string port = (string)Registry.GetValue(key, "Port", null) ?? "8800";
            string dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("..", "server"));
            string logFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("..", "logs", "server.log"));
            Directory.CreateDirectory(dataFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + host + ":" + port + "/");
            listener.Start();
            Console.WriteLine("Server stand-in on http://{0}:{1}/, answers from {2}, log {3}", host, port, dataFolder, logFile);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, dataFolder, logFile);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        private static void Answer(HttpListenerContext context, string dataFolder, string logFile)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            JObject headers = new JObject();
            foreach (string name in request.Headers.AllKeys)
            {
                headers[name] = request.Headers[name];
            }
            JObject entry = new JObject();
            entry["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            entry["method"] = request.HttpMethod;
            entry["path"] = request.Url.AbsolutePath;
            entry["headers"] = headers;
            entry["body"] = body;
            string line = entry.ToString(Newtonsoft.Json.Formatting.None);
            lock (typeof(Program))
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
                Console.WriteLine(line);
                Console.Out.Flush();
            }

            string relative = request.Url.AbsolutePath;
            if (relative.StartsWith("/api/agent/"))
            {
                relative = relative.Substring("/api/agent/".Length);
            }
            string answerFile = Path.Combine(dataFolder, relative.Trim('/').Replace('/', Path.DirectorySeparatorChar) + ".json");
            bool inside = Path.GetFullPath(answerFile).StartsWith(dataFolder + Path.DirectorySeparatorChar);
            byte[] answer = Encoding.UTF8.GetBytes(inside && File.Exists(answerFile) ? File.ReadAllText(answerFile) : "{}");
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
