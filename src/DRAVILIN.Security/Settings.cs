/*
 * Reads every row of the settings table as name and value pairs, in no fixed order. A NULL value
 * comes back as null.
 */
namespace DRAVILIN.Security
{
    using System.Collections.Generic;
    using DRAVILIN.DTO;

    public class Settings
    {
        public List<SettingsDTO> GetAll()
        {
            return Database.Query("SELECT name, value FROM settings", r => new SettingsDTO { Name = r.GetString(0), Value = r[1] as string });
        }
    }
}
