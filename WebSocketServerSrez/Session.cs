/*
 * Process-wide static session values, shared by all connections and overwritten by each handled
 * command.
 */
using System;

namespace WebSocketServerSrez
{
    public static class Session
    {
        public static int IdSession { get; set; }
        public static DateTime DateStart { get; set; }
        public static DateTime DateFinish { get; set; }
        public static int IdUser { get; set; }
    }
}
