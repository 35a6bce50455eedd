/*
 * Groups the old and new factory admin locations with a base directory.
 */
using ala;

namespace Hi.RalroTraKits
{
    public sealed record class SettingsLayoutPlaces(string OldFactoryAdmin, string NewFactoryAdmin, string BaseDirectory)
    {
        /// <summary>
        /// Both admin values come from atx; only baseDirectory is passed in.
        /// </summary>
        public static SettingsLayoutPlaces Shipped(string baseDirectory)
            => new SettingsLayoutPlaces(
                atx.QY(),
                atx.Qy(),
                baseDirectory);
    }
}
