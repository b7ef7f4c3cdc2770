using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebSocketServerSrez
{
    public class Program
    {
        
        /// <summary>
        /// Does not return in normal use, because the accept loop inside WebSocketServer only ends
        /// when an exception escapes it.
        /// </summary>
        private static void Main(string[] args)
        {
            WebSocketServer(11000);
            
        }
        /// <summary>
        /// Json.NET writes these property names unchanged, so the body sent is {"id_user": ...,
        /// "date_start": ...}.
        /// </summary>
        public class SetSessionUser
        {
            public int id_user { get; set; }
            public string date_start { get; set; }
        }

        /// <summary>
        /// Only id_user_session is read from the reply, and it is echoed to the TCP client as
        /// decimal text.
        /// </summary>
        public class RespSetSessionUser
        {
            public int id_user_session { get; set; }
        }

        /// <summary>
        /// Serialized with the key names exactly as written, for example {"Id": 5, "date_finish":
        /// "..."}.
        /// </summary>
        public class UpdateSessionUser
        {
            public int Id { get; set; }
            public string date_finish { get; set; }
        }

        public static void WebSocketServer(int port)
        {
            IPHostEntry ipHost = Dns.GetHostEntry("localhost");
            // Binds to the first address the resolver returns for localhost, so clients must use
            // that address family, for example ::1 rather than 127.0.0.1.
            IPAddress ipAddr = ipHost.AddressList[0];
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, port);

            Socket sListener = new Socket(ipAddr.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            try
            {
                sListener.Bind(ipEndPoint);
                // Up to 10 pending connections can wait while the loop is blocked on an HTTP call
                // for the current client.
                sListener.Listen(10);
                while(true)
                {
                    Socket handler = sListener.Accept();

                    byte[] bytes = new byte[1024];

                    // A single Receive is used, so a command longer than 1024 bytes or split
                    // across packets arrives cut short; zero bytes yields an empty string, which
                    // falls through to the else branch.
                    int bytesRec = handler.Receive(bytes);

                    string data = Encoding.UTF8.GetString(bytes, 0, bytesRec);

                    // "SetUserSession 42" gives ["SetUserSession", "42"]; a double space leaves
                    // command[1] empty, and the id parse then fails.
                    string[] command = data.Split(' ');
                    
                    try
                    {
                        if (command[0] == "SetUserSession")
                        { 
                            int idUser;
                            // A missing or non-numeric id closes the socket with no reply, and
                            // continue returns to Accept.
                            if (command.Length < 2 || !int.TryParse(command[1], out idUser))
                            {
                                handler.Close();
                                continue;
                            }
                            Session.IdUser = idUser;
                            Session.DateStart = DateTime.Now;
                            SetSessionUser set_session_user = new SetSessionUser
                            {
                                id_user = idUser,
                                date_start = DateTime.Now.ToString()
                            };
                    
                    
                            string output = JsonConvert.SerializeObject(set_session_user, Formatting.Indented);

                            var request_set_session_user = WebRequest.Create("http://127.0.0.1:5000/set_session_user");
                            request_set_session_user.ContentType = "application/json";
                            request_set_session_user.Method = "POST";
                            using (var streamWriter = new StreamWriter(request_set_session_user.GetRequestStream()))
                            {
                                streamWriter.Write(output);
                            }
                            // A failed connection or an error status throws WebException, which
                            // the catch below turns into a silent close.
                            var httpResponse_set_session_user = request_set_session_user.GetResponse();
                            using (var streamReader = new StreamReader(httpResponse_set_session_user.GetResponseStream()))
                            {
                                var result = JsonConvert.DeserializeObject<RespSetSessionUser>(streamReader.ReadToEnd());
                                // A reply of {"id_user_session": 7} sends the UTF-8 text "7" back
                                // to the client.
                                byte[] msg = Encoding.UTF8.GetBytes(result.id_user_session.ToString());
                                handler.Send(msg);
                                handler.Shutdown(SocketShutdown.Both);
                                handler.Close();
                            }
                   

                        }
                        else if (command[0] == "UpdateUserSession")
                        {
                            int idSession;
                            if (command.Length < 2 || !int.TryParse(command[1], out idSession))
                            {
                                handler.Close();
                                continue;
                            }
                            // Overwritten on every update, whichever session id was sent.
                            Session.DateFinish = DateTime.Now;
                            var request_update_session_user = WebRequest.Create("http://127.0.0.1:5000/update_session_user");
                            request_update_session_user.ContentType = "application/json";
                            request_update_session_user.Method = "POST";
                            UpdateSessionUser update_session_user = new UpdateSessionUser
                            {
                                Id = idSession,
                                date_finish = Session.DateFinish.ToString()
                            };

                            string output = JsonConvert.SerializeObject(update_session_user, Formatting.Indented);

                            using (var streamWriter = new StreamWriter(request_update_session_user.GetRequestStream()))
                            {
                                streamWriter.Write(output);
                            }
                            // The response body is not read; the client gets no payload, only the
                            // shutdown once the POST completes.
                            using (var httpResponse_update_session_user = request_update_session_user.GetResponse())
                            {
                                handler.Shutdown(SocketShutdown.Both);
                                handler.Close();
                            }

                        }
                        else
                        {
                            handler.Close();
                        }
                    }
                    catch (WebException)
                    {
                        handler.Close();
                    }
                    
                }
                
            }
            catch (Exception)
            {
                
                // Rethrows with the original stack trace.
                throw;
            }
            finally
            {

            }
            
        }
    }
}
