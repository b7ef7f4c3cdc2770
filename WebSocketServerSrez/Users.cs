/*
 * Plain data holder for a user's id, three name parts and IdPriliveleges value.
 */
namespace WebSocketServerSrez
{
    class Users
    {
        public int Id { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public int IdPriliveleges { get; set; }
    }
}
