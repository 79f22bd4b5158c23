/*
 * Holds one name and value pair from a row of the settings table.
 */
namespace DRAVILIN.DTO
{
    public class SettingsDTO
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
