// Stand-in for the session web service at http://127.0.0.1:5000 that WebSocketServerSrez and WssGui call; it is not that service.
// It holds the sessions in memory, numbered from 1.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SessionService
{
    public class StoredSession
    {
        public string User { get; set; }
        public string DateStart { get; set; }
        public string DateFinish { get; set; }
    }

    public class Program
    {
        public static readonly Dictionary<int, StoredSession> Sessions = new Dictionary<int, StoredSession>();

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:5000/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var streamReader = new StreamReader(context.Request.InputStream))
                {
                    body = streamReader.ReadToEnd();
                }
                var json = JObject.Parse(body);
                string answer = "";
                lock (Sessions)
                {
                    if (context.Request.Url.AbsolutePath == "/set_session_user")
                    {
                        int id = Sessions.Count + 1;
                        Sessions[id] = new StoredSession
                        {
                            User = (string)(json["id_user"] ?? json["login"]),
                            DateStart = (string)(json["date_start"] ?? json["dateStart"])
                        };
                        Console.WriteLine("session {0} opened: user {1}, start {2}", id, Sessions[id].User, Sessions[id].DateStart);
                        answer = JsonConvert.SerializeObject(new { id_user_session = id });
                    }
                    else if (context.Request.Url.AbsolutePath == "/update_session_user"
                             && Sessions.TryGetValue((int)(json["Id"] ?? json["id_user_session"]), out var session))
                    {
                        session.DateFinish = (string)(json["date_finish"] ?? json["dateEnd"]);
                        Console.WriteLine("session of user {0} closed: finish {1}", session.User, session.DateFinish);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
