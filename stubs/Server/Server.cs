// Stand-in for the TiAgent server and for the agent's service, so that the tray program can be run
// and tested here; not the real server. "serve [url] [token]" answers the endpoints of
// shared/DESIGN.md over HTTP, with its users kept in memory, and prints each request's outcome;
// "send <json>" writes one command into this session's pipe, as the service does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;

namespace TiAgent.Stubs
{
    public class Server
    {
        class EquipmentUser
        {
            public int Id;
            public string Uuid;
            public string Name;
        }

        readonly List<EquipmentUser> users = new List<EquipmentUser>();
        readonly HttpListener listener = new HttpListener();
        readonly string token;
        /// <summary>Each request's outcome, as printed: path, status and reply.</summary>
        public readonly List<string> Outcomes = new List<string>();
        /// <summary>The last remote_access answer received (allow or deny).</summary>
        public string RemoteAccess;

        public Server(string url, string token)
        {
            this.token = token;
            listener.Prefixes.Add(url + "/");
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Answer(listener.GetContext());
                    }
                }
                catch (Exception) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext context)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in new StreamReader(context.Request.InputStream).ReadToEnd().Split('&'))
            {
                string[] parts = pair.Replace('+', ' ').Split(new[] { '=' }, 2);
                form[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            string reply = "{}";
            int status;
            lock (users)
            {
                status = Handle(context.Request.Url.AbsolutePath, form, ref reply);
                string outcome = context.Request.Url.AbsolutePath + " " + status + " " + reply;
                Outcomes.Add(outcome);
                Console.WriteLine(outcome);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        int Handle(string path, Dictionary<string, string> form, ref string reply)
        {
            string value;
            if (!form.TryGetValue("token", out value) || value != token)
            {
                return 401;
            }
            form.TryGetValue("user_name", out string name);
            EquipmentUser user;
            switch (path)
            {
                case "/equipment_users/get_or_create.json":
                    user = users.Find(u => u.Name == name);
                    if (user == null)
                    {
                        user = new EquipmentUser { Id = users.Count + 1, Uuid = Guid.NewGuid().ToString(), Name = name };
                        users.Add(user);
                    }
                    break;
                case "/equipment_users/update_info.json":
                    form.TryGetValue("user_id", out string id);
                    form.TryGetValue("user_uuid", out string uuid);
                    user = users.Find(u => u.Id.ToString() == id && u.Uuid == uuid);
                    if (user == null)
                    {
                        return 404;
                    }
                    user.Name = name;
                    break;
                case "/remote_access/confirm.json":
                    form.TryGetValue("remote_access", out RemoteAccess);
                    reply = "{\"remote_access\": \"" + RemoteAccess + "\"}";
                    return 200;
                default:
                    return 404;
            }
            reply = "{\"id\": " + user.Id + ", \"uuid\": \"" + user.Uuid + "\"}";
            return 200;
        }

        /// <summary>Writes one command into this session's pipe, as the agent's service does.</summary>
        public static void Send(string json)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "tiagent-" + Process.GetCurrentProcess().SessionId, PipeDirection.Out))
            {
                pipe.Connect(5000);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                pipe.Write(bytes, 0, bytes.Length);
            }
        }

        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "send")
            {
                Send(args[1]);
                return;
            }
            if (args.Length == 0 || args[0] != "serve")
            {
                Console.WriteLine("uso: Server.exe serve [url] [token] | Server.exe send <json>");
                return;
            }
            string url = args.Length > 1 ? args[1] : "http://127.0.0.1:8080";
            new Server(url, args.Length > 2 ? args[2] : "tiagent-dev").Start();
            Console.WriteLine("Servidor de teste em " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
