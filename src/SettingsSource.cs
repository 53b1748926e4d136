/*
 * Names five settings sources, numbered explicitly from 0 through 4.
 */
namespace DaldeLia
{
    public enum SettingsSource
    {
        FIRST = 0,
        USER = 1,
        INSTALL = 2,
        DEFAULT = 3,
        FACTORY = 4
    }
}
