/*
 * Holds two written flags, the old factory's top folder, and whether it links to the new factory.
 */
using ala;

namespace Hi.RalroTraKits
{
    public sealed record class SettingsLayoutStep1Facts(bool AdminIsWritten, bool ProjectsHomeIsWritten, AdminFolderTop OldFactoryTop, bool OldFactoryIsLinkToNewFactory);
}
