/*
 * Holds two written flags and the top folder of the own admin location.
 */
using ala;

namespace Hi.RalroTraKits
{
    public sealed record class SettingsLayoutStep2Facts(bool AdminIsWritten, bool ProjectsHomeIsWritten, AdminFolderTop OwnAdminTop);
}
