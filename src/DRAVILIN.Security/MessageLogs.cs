/*
 * Stores one line of an authorisation message's log and returns the id of the new row.
 */
namespace DRAVILIN.Security
{
    using DRAVILIN.DTO;

    public class MessageLogs
    {
        /// <returns>The id of the new log row</returns>
        public int CreateMessageLogs(MessageLogsDTO log)
        {
            // The single insert with RETURNING id yields exactly one row, so [0] takes the new id.
            return Database.Query("INSERT INTO message_logs (message_id, message, inbound) VALUES (@p0, @p1, @p2) RETURNING id",
                r => r.GetInt32(0), log.MessageId, log.Message, log.Inbound)[0];
        }
    }
}
