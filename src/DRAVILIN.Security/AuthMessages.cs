namespace DRAVILIN.Security
{
    using System.Linq;
    using DRAVILIN.DTO;

    public class AuthMessages
    {
        /// <returns>The authorisation message, or null when there is none with this id</returns>
        public AuthMessagesDTO GetAuthorizationMessage(int id)
        {
            // Only the first row counts. A null create_user or last_changed_user column comes back
            // as null through the as string cast.
            return Database.Query("SELECT new_auth_id, create_user, last_changed_user FROM auth_messages WHERE id = @p0",
                r => new AuthMessagesDTO { NewAuthId = r.GetInt32(0), CreateUser = r[1] as string, LastChangedUser = r[2] as string }, id).FirstOrDefault();
        }

        /// <summary>
        /// Stores the XML that the scheme answered with on the message
        /// </summary>
        /// <returns>false when there is no message with this id</returns>
        public bool UpdateAuthorizationMessageContentIn(int id, string xml)
        {
            return Database.Execute("UPDATE auth_messages SET content_in = @p1 WHERE id = @p0", id, xml) > 0;
        }
    }
}
