/*
 * Plain data holder for a session's id, user id, start and finish times.
 */
using System;

namespace WebSocketServerSrez
{
   public class UserSession
    {
        public int IdSession { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateFinish { get; set; }
        public int IdUser { get; set; }  
    }
}
