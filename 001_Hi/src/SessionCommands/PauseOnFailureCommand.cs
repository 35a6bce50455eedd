/*
 * Switches the shell's pause-on-failure flag as a session command, persisted as one boolean child
 * element. The XML constructor and MakeXmlSource use the same element name, so the value
 * round-trips. Run applies the value only when its action is invoked, and GetCommandTitle builds a
 * localized label from it.
 */
using App.Resources;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.SessionCommands;

[DisplayName("Pause on Failure")]
[CultureText("zh-Hant", "失敗時暫停")]
[CultureText("zh-Hans", "失败时暂停")]
[CultureText("vi", "Tạm dừng khi lỗi")]
[CultureText("ja", "失敗時の一時停止")]
[CommandCatalog(CommandCategory.Setup, Order = 3)]
public class PauseOnFailureCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    /// <summary>
    /// Off by default, so a command built without XML, or from XML lacking the child element,
    /// leaves pausing disabled.
    /// </summary>
    bool _Enable = false;

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName,
            (c, d, e, f, g) => new PauseOnFailureCommand(c, d));
    }

    public static string XName => new string(
        ['p', 'a', 'u', 's', 'e', 'O', 'n', 'F', 'a', 'i', 'l', 'u', 'r', 'e', 'C', 'o', 'm', 'm', 'a', 'n', 'd']);

    public PauseOnFailureCommand(XElement src, string baseDirectory)
    {
        // XmlConvert.ToBoolean accepts true, false, 1 and 0 and throws FormatException on any
        // other text, so a malformed value stops construction.
        if (src.Element(new string(
            ['E', 'n', 'a', 'b', 'l', 'e'])) is { } enable)
            Enable = XmlConvert.ToBoolean(enable.Value);
    }

    /// <summary>
    /// The bool passes through XElement content conversion, which writes lowercase true or false,
    /// and the constructor reads that back.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName, new XElement(new string(
            ['E', 'n', 'a', 'b', 'l', 'e']), Enable));

    public PauseOnFailureCommand() { }

    [CommandField(Label = "Enable Pause on Failure")]
    [CultureText("zh-Hant", "啟用失敗時暫停", Key = "Enable Pause on Failure")]
    [CultureText("zh-Hans", "启用失败时暂停", Key = "Enable Pause on Failure")]
    [CultureText("vi", "Bật tạm dừng khi lỗi", Key = "Enable Pause on Failure")]
    [CultureText("ja", "失敗時の一時停止を有効化", Key = "Enable Pause on Failure")]
    public bool Enable { get => _Enable; set => _Enable = value; }

    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        yield return () =>
        {
            sessionShell.EnablePauseOnFailure = Enable;
        };
    }

    /// <summary>
    /// Joins the localized command text, a colon and either the enable or the disable text, then
    /// appends the StringTable suffix.
    /// </summary>
    public string GetCommandTitle(ICommandTextSource text)
        => text[new string(['P', 'a', 'u', 's', 'e'])] + ": " + (Enable ? text[new string(['E', 'n', 'a', 'b', 'l', 'e'])] : text[new string(['d', 'i', 's', 'a', 'b', 'l', 'e'])]) + StringTable.Fh();
}
