/*
 * Enumerates four location kinds: virtual hosts, backups, mail data, MySQL data.
 */
namespace reconfigurator
{
    public enum LocationType
    {
        VirtualHostsLocation,
        ZalnotorBackupLocation,
        ZalnotorMailDataLocation,
        MySQLDataLocation
    }
}
