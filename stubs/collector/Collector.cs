// Stand-in for the collector server the agent uploads to (a private deployment: no licence key is
// checked). It speaks the agent's protocol on 127.0.0.1 for real: getRedirectHost, initAgentApp,
// upload, getAgentCommands and uploadAgentCommands.
//
//   mono Collector.exe DATA_DIR [PORT]
//
// DATA_DIR/settings.json  the server-side settings every login receives (the operator edits it)
// DATA_DIR/record.txt     every request and every part received, one line each
// DATA_DIR/commands/APP/  command files ({"name":"StartProfiler","args":{...}}), answered once each
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using JalveRel.Tool;

namespace JalveRel.Stubs
{
    public class Collector
    {
        readonly string dataDir;
        readonly string self;
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly Dictionary<string, Dictionary<string, object>> apps = new Dictionary<string, Dictionary<string, object>>();
        readonly Dictionary<string, long> nameIds = new Dictionary<string, long>();
        long nextCommand;

        public Collector(string dataDir, int port)
        {
            this.dataDir = dataDir;
            self = "127.0.0.1:" + port;
            Directory.CreateDirectory(Path.Combine(dataDir, "commands"));
            listener.Prefixes.Add("http://" + self + "/");
        }

        public static void Main(string[] args)
        {
            Collector collector = new Collector(args[0], args.Length > 1 ? int.Parse(args[1]) : 8089);
            collector.Start();
            Console.WriteLine("collector listening on " + collector.self);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>
        /// Stops answering; Start answers again with the same registrations.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            string answer;
            try
            {
                string body = ReadBody(context.Request);
                lock (sync)
                {
                    answer = Answer(context.Request.Url.AbsolutePath.Trim('/'), context.Request.QueryString, body);
                }
            }
            catch (Exception ex)
            {
                answer = Error(ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Bodies over 100 bytes come zlib-wrapped deflate: two header bytes, then raw deflate.
        /// </summary>
        static string ReadBody(HttpListenerRequest request)
        {
            Stream stream = request.InputStream;
            if ("deflate".Equals(request.Headers["Content-Encoding"], StringComparison.OrdinalIgnoreCase))
            {
                stream.ReadByte();
                stream.ReadByte();
                stream = new DeflateStream(stream, CompressionMode.Decompress);
            }
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        static string Success(object result)
        {
            return JsonSerialize.From(new Dictionary<string, object> { { "status", "success" }, { "result", result } });
        }

        static string Error(string message)
        {
            return JsonSerialize.From(new Dictionary<string, object> { { "status", "error" }, { "result", message } });
        }

        void Record(string what, string text)
        {
            File.AppendAllText(Path.Combine(dataDir, "record.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}\n", DateTime.Now, what, text));
        }

        string Answer(string endpoint, System.Collections.Specialized.NameValueCollection query, string body)
        {
            string app = query["app"] ?? "";
            Record(endpoint, "app=" + app);
            switch (endpoint)
            {
                case "getRedirectHost":
                    return Success(self);
                case "initAgentApp":
                    return Success(Login(app, body));
            }
            Dictionary<string, object> registered;
            if (!apps.TryGetValue(app, out registered) || !registered["appSessionKey"].Equals(query["appSessionKey"]))
            {
                Record(endpoint, "rejected: unknown application or session key");
                return Error("invalid appSessionKey");
            }
            switch (endpoint)
            {
                case "upload":
                    return Success(Upload(body));
                case "getAgentCommands":
                    return Success(Commands(app));
                case "uploadAgentCommands":
                    Record("command result", body);
                    return Success(null);
            }
            return Error("unknown request " + endpoint);
        }

        /// <summary>
        /// Registers the application once; every login gets its ids and the current settings.
        /// </summary>
        Dictionary<string, object> Login(string app, string body)
        {
            IDictionary<string, object> login = (IDictionary<string, object>)JsonDeserializer.Deserialize(body, 10);
            Record("login", body);
            Dictionary<string, object> registered;
            if (!apps.TryGetValue(app, out registered))
            {
                string id = (apps.Count + 1).ToString();
                registered = new Dictionary<string, object>
                {
                    { "applicationId", id },
                    { "appSessionKey", Guid.NewGuid().ToString("N") },
                    { "jalverelIdSecret", "1#" + id },
                };
                apps.Add(app, registered);
            }
            Dictionary<string, object> result = new Dictionary<string, object>(registered);
            result["enabled"] = true;
            result["host"] = login["host"];
            string settings = Path.Combine(dataDir, "settings.json");
            if (File.Exists(settings))
            {
                foreach (var item in (IDictionary<string, object>)JsonDeserializer.Deserialize(File.ReadAllText(settings), 10))
                    result[item.Key] = item.Value;
            }
            return result;
        }

        /// <summary>
        /// Records each part, then answers, for every metric list, each name object sent by name
        /// (not yet by id) with its id.
        /// </summary>
        Dictionary<string, object> Upload(string body)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (IDictionary<string, object> part in (IList)JsonDeserializer.Deserialize(body, 64))
            {
                Record("upload " + part["type"], JsonSerialize.From(part));
                if (!"perfMetrics".Equals(part["type"])) continue;
                foreach (var item in part)
                {
                    IList entries = item.Value as IList;
                    if (entries == null) continue;
                    List<object> ids = new List<object>();
                    foreach (IList entry in entries)
                    {
                        IDictionary<string, object> name = entry[0] as IDictionary<string, object>;
                        if (name == null) continue;
                        string key = JsonSerialize.From(name);
                        long id;
                        if (!nameIds.TryGetValue(key, out id))
                        {
                            id = nameIds.Count + 1;
                            nameIds.Add(key, id);
                        }
                        ids.Add(new List<object> { name, id });
                    }
                    if (ids.Count > 0) result[item.Key] = ids;
                }
            }
            return result;
        }

        List<object> Commands(string app)
        {
            List<object> commands = new List<object>();
            string folder = Path.Combine(dataDir, "commands", app);
            if (!Directory.Exists(folder)) return commands;
            string[] files = Directory.GetFiles(folder, "*.json");
            Array.Sort(files);
            foreach (string file in files)
            {
                Dictionary<string, object> command = new Dictionary<string, object> { { "id", ++nextCommand } };
                foreach (var item in (IDictionary<string, object>)JsonDeserializer.Deserialize(File.ReadAllText(file), 10))
                    command[item.Key] = item.Value;
                File.Delete(file);
                Record("command sent", JsonSerialize.From(command));
                commands.Add(command);
            }
            return commands;
        }
    }
}
