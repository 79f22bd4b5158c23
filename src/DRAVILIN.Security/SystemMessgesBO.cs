/*
 * Reads and saves a user's system messages, each keyed by user, type and reference.
 * GetSystemMessage never returns null, so a caller can change its result and pass it to
 * UpdateSystemMessage, which inserts it or overwrites the stored row.
 */
namespace DRAVILIN.Security
{
    using System.Linq;
    using DRAVILIN.DTO;

    public class SystemMessgesBO
    {
        public SystemMessgesBO(bool debug)
        {
        }

        /// <returns>The user's message of this type for this reference, or a new one when none is stored</returns>
        public SystemMessageDTO GetSystemMessage(string user, int type, string reference)
        {
            // When no row matches, the new message has a null Description and MessageRead set to
            // false. Nothing is stored until it is passed to UpdateSystemMessage.
            return Database.Query("SELECT description, message_read FROM system_messages WHERE username = @p0 AND message_type = @p1 AND reference = @p2",
                r => new SystemMessageDTO { User = user, Type = type, Reference = reference, Description = r[0] as string, MessageRead = r.GetBoolean(1) },
                user, type, reference).FirstOrDefault() ?? new SystemMessageDTO { User = user, Type = type, Reference = reference };
        }

        public void UpdateSystemMessage(SystemMessageDTO message)
        {
            // ON CONFLICT needs a unique key on username, message_type and reference. Saving the
            // same key again replaces description and message_read instead of adding a row.
            Database.Execute("INSERT INTO system_messages (username, message_type, reference, description, message_read) VALUES (@p0, @p1, @p2, @p3, @p4) " +
                "ON CONFLICT (username, message_type, reference) DO UPDATE SET description = EXCLUDED.description, message_read = EXCLUDED.message_read",
                message.User, message.Type, message.Reference, message.Description, message.MessageRead);
        }
    }
}
