/*
 * Holds one shared date format pattern: two-digit month, two-digit day, four-digit year.
 */
namespace LicenseStatsAPI.Data
{
    public class Constants
    {
        public const string dateFormat = "MM/dd/yyyy";


    }
}
