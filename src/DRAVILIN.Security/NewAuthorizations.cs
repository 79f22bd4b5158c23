namespace DRAVILIN.Security
{
    using System.Linq;
    using DRAVILIN.DTO;

    public class NewAuthorizations
    {
        /// <returns>The authorisation, or null when there is none with this id</returns>
        public NewAuthorizationsDTO GetNewAuthorization(int id)
        {
            return Database.Query("SELECT motivation_id, chemo_part_id, create_user FROM new_authorizations WHERE id = @p0",
                r => new NewAuthorizationsDTO { MotivationId = r.GetInt32(0), ChemoPartId = r[1] as int?, CreateUser = r[2] as string }, id).FirstOrDefault();
        }

        /// <summary>
        /// Stores the authorisation number that the scheme gave
        /// </summary>
        public void UpdateNewAuthorizationAuthorizationFromResponse(int id, string authorizationNumber)
        {
            Database.Execute("UPDATE new_authorizations SET authorization_number = @p1 WHERE id = @p0", id, authorizationNumber);
        }
    }
}
