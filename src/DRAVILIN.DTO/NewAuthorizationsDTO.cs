namespace DRAVILIN.DTO
{
    /// <summary>
    /// An authorisation asked for a motivation's treatment
    /// </summary>
    public class NewAuthorizationsDTO
    {
        public int MotivationId { get; set; }
        public int? ChemoPartId { get; set; }
        public string CreateUser { get; set; }
    }
}
