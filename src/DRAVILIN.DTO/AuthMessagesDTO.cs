namespace DRAVILIN.DTO
{
    /// <summary>
    /// An authorisation message that DRAVILIN sent to a scheme
    /// </summary>
    public class AuthMessagesDTO
    {
        public int NewAuthId { get; set; }
        public string CreateUser { get; set; }
        public string LastChangedUser { get; set; }
    }
}
