/*
 * Pairs a text with a flag marking whether it is a warning.
 */
using ala;

namespace Hi.RalroTraKits
{
    public sealed record class SettingsLayoutNote(bool IsWarning, string Text);
}
