/*
 * Enumerates what can be chosen: all, or only mail, hosting or database.
 */
namespace psadumpagent
{
    public enum DumpConfigurationMode
    {
        all,
        onlyMail,
        onlyHosting,
        onlyDatabase,
    }
}
