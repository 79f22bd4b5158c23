/*
 * Looks up a user's email by username and returns null when there is no such user. A NULL email
 * makes GetString throw.
 */
namespace DRAVILIN.Security
{
    using System.Linq;

    public class SystemUsers
    {
        public string GetUserEmail(string user)
        {
            return Database.Query("SELECT email FROM system_users WHERE username = @p0", r => r.GetString(0), user).FirstOrDefault();
        }
    }
}
