namespace DRAVILIN.DTO
{
    /// <summary>
    /// A line of the messages portal's log of an authorisation message
    /// </summary>
    public class MessageLogsDTO
    {
        public MessageLogsDTO(int messageId, string message, bool inbound)
        {
            MessageId = messageId;
            Message = message;
            Inbound = inbound;
        }

        public int MessageId { get; set; }
        public string Message { get; set; }
        public bool Inbound { get; set; }
    }
}
