/*
 * Each call appends the given text as one new row of the audit_trails table.
 */
namespace DRAVILIN.Security
{
    public class AuditTrails
    {
        public void CreateMessageLogs(string message)
        {
            Database.Execute("INSERT INTO audit_trails (message) VALUES (@p0)", message);
        }
    }
}
