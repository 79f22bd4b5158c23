namespace DRAVILIN.DTO
{
    /// <summary>
    /// A message shown to a user of the system, one for each type and reference
    /// </summary>
    public class SystemMessageDTO
    {
        public string User { get; set; }
        public int Type { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        public bool MessageRead { get; set; }
    }
}
