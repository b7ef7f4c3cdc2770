/*
 * Relays one-line text commands from a local TCP socket to a local HTTP service as JSON POST
 * requests. Each accepted connection is read once, split on spaces and dispatched by its first
 * word. SetUserSession sends the new session id back to the client, while UpdateUserSession only
 * sends an end time. All members share static socket and buffer state, so one connection is served
 * at a time.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WssGui
{
    public class WsServer
    {
        /// <summary>
        /// Shape of the service's reply to a session-creation request, from which only
        /// id_user_session is read.
        /// </summary>
        public class RespSetSessionUser
        {
            public int id_user_session { get; set; }
        }
        private static IPHostEntry iPHostEntry = Dns.GetHostEntry("localhost");
        /// <summary>
        /// Uses the first address that localhost resolves to, which may be IPv4 or IPv6 depending
        /// on resolver order.
        /// </summary>
        private static IPAddress iPAddress = iPHostEntry.AddressList[0];
        private static IPEndPoint iPEndPoint = new IPEndPoint(iPAddress, 11000);
        private static Socket socket = new Socket(iPAddress.AddressFamily,
                                         SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// A single Receive reads at most 1024 bytes, so only the first read of a longer command is
        /// used.
        /// </summary>
        private static byte[] bytes = new byte[1024];
        /// <summary>
        /// Connection currently being served, set by Accept and used by the receive, send and close
        /// helpers.
        /// </summary>
        private static Socket handlerSocket = null;

        public static void WsServerStart()
        {
            socket.Bind(iPEndPoint);
            // Up to 10 pending connections wait in the queue while one is served.
            socket.Listen(10);
            while (true)
            {
                handlerSocket = socket.Accept();
                string data = WsServerReceiveMessage();
                // For example, "SetUserSession alice" gives ["SetUserSession", "alice"], where the
                // second word is the argument and any later words are ignored.
                string[] dataSplit = data.Split(' ');

                try
                {
                    if (dataSplit[0] == "SetUserSession" && dataSplit.Length > 1)
                    {
                        WebRequest request = GetWebRequest("/set_session_user");

                        string json = JsonConvert.SerializeObject(new
                        {
                            login = dataSplit[1],
                            dateStart = DateTime.Now.ToString()
                        }, Formatting.Indented);

                        using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
                        {
                            sw.Write(json);
                        }

                        var response = request.GetResponse();
                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {
                            // A body such as {"id_user_session": 42} is sent to the client as the
                            // text "42".
                            RespSetSessionUser result = JsonConvert.DeserializeObject<RespSetSessionUser>(sr.ReadToEnd());
                            WsServerSendMessage(result.id_user_session.ToString());
                            WsServerHandlerClose();
                        }

                    }
                    else if (dataSplit[0] == "UpdateUserSession" && dataSplit.Length > 1
                             && int.TryParse(dataSplit[1], out int idUserSession))
                    {
                        // Reached only when the second word parses as an int, as in
                        // "UpdateUserSession 7".
                        WebRequest request = GetWebRequest("/update_session_user");

                        string json = JsonConvert.SerializeObject(new
                        {
                            id_user_session = idUserSession,
                            dateEnd = DateTime.Now.ToString()
                        }, Formatting.Indented);

                        using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
                        {
                            sw.Write(json);
                        }

                        // The response body is not read, and disposing it releases the HTTP
                        // connection.
                        using (var response = request.GetResponse())
                        {
                            WsServerHandlerClose();
                        }
                    }
                    else
                    {
                        // An unknown command or a missing argument closes the connection without a
                        // reply.
                        handlerSocket.Close();
                    }
                }
                catch (WebException)
                {
                    // On an HTTP failure the client gets no reply, and any other exception escapes
                    // the loop and ends the server.
                    handlerSocket.Close();
                }
            }
        }

        private static WebRequest GetWebRequest(string path)
        {
            // Callers write the body through GetRequestStream before GetResponse sends the POST.
            WebRequest request = WebRequest.Create("http://127.0.0.1:5000" + path);
            request.ContentType = "application/json";
            request.Method = "POST";
            return request;
        }

        public static string WsServerReceiveMessage()
        {
            // Decodes only the byte count that Receive reports, which is zero when the client
            // closed without sending.
            return Encoding.UTF8.GetString(bytes, 0, handlerSocket.Receive(bytes));
        }

        public static void WsServerSendMessage(string data)
        {
            handlerSocket.Send(Encoding.UTF8.GetBytes(data));
        }

        public static void WsServerClose()
        {
            socket.Shutdown(SocketShutdown.Both);
            socket.Close();
        }

        public static void WsServerHandlerClose()
        {
            // Shutdown before Close lets data already sent, such as the session id, finish going
            // out.
            handlerSocket.Shutdown(SocketShutdown.Both);
            handlerSocket.Close();
        }
    }
}
