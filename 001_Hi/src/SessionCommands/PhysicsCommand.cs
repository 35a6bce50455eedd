/*
 * Turns physics simulation on or off as a session command, with an optional feedback mode on top,
 * stored as two boolean child elements. Its XML constructor and MakeXmlSource use the same element
 * names. Run copies the settings into four shell flags when its action runs, and GetCommandTitle
 * describes the combined state. Feedback counts only while physics is enabled, and
 * FeedbackModeRequested enforces this for both Run and the title.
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

[DisplayName("Physics")]
[CultureText("zh-Hant", "物理模擬")]
[CultureText("zh-Hans", "物理模拟")]
[CultureText("vi", "Mô phỏng vật lý")]
[CultureText("ja", "物理計算")]
[CommandCatalog(CommandCategory.Setup, Order = 4)]
public class PhysicsCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    /// <summary>
    /// Defaults are feedback off and physics on; both stay in effect when the XML lacks the
    /// matching child.
    /// </summary>
    bool _FeedbackMode = false;
    bool _Enable = true;

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName,
            (c, d, e, f, g) => new PhysicsCommand(c, d));
    }

    public static string XName => new string(
        ['P', 'h', 'y', 's', 'i', 'c', 's', 'C', 'o', 'm', 'm', 'a', 'n', 'd']);

    /// <summary>
    /// Each child is read on its own, so either can be absent. XmlConvert.ToBoolean throws on any
    /// text other than true, false, 1 or 0.
    /// </summary>
    public PhysicsCommand(XElement src, string baseDirectory)
    {
        if (src.Element(new string(
            ['E', 'n', 'a', 'b', 'l', 'e'])) is { } enable)
            Enable = XmlConvert.ToBoolean(enable.Value);
        if (src.Element(new string(['F', 'e', 'e', 'd', 'b', 'a', 'c', 'k', 'M', 'o', 'd', 'e'])) is { } feedbackMode)
            FeedbackMode = XmlConvert.ToBoolean(feedbackMode.Value);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName, new XElement(new string(
            ['E', 'n', 'a', 'b', 'l', 'e']), Enable),
            new XElement(new string(
            ['F', 'e', 'e', 'd', 'b', 'a', 'c', 'k', 'M', 'o', 'd', 'e']), FeedbackMode));

    public PhysicsCommand() { }

    [CommandField(Label = "Enable Physics",
        PhysicsLicenseGated = true)]
    [CultureText("zh-Hant", "啟用物理模擬", Key = "Enable Physics")]
    [CultureText("zh-Hans", "启用物理模拟", Key = "Enable Physics")]
    [CultureText("vi", "Bật mô phỏng vật lý", Key = "Enable Physics")]
    [CultureText("ja", "物理計算を有効化", Key = "Enable Physics")]
    public bool Enable { get => _Enable; set => _Enable = value; }

    [CommandField(Label = "Feedback Mode",
        PhysicsLicenseGated = true)]
    [CultureText("zh-Hant", "回饋模式", Key = "Feedback Mode")]
    [CultureText("zh-Hans", "回馈模式", Key = "Feedback Mode")]
    [CultureText("vi", "Chế độ phản hồi", Key = "Feedback Mode")]
    [CultureText("ja", "フィードバックモード", Key = "Feedback Mode")]
    public bool FeedbackMode { get => _FeedbackMode; set => _FeedbackMode = value; }

    /// <summary>
    /// True only when both flags are set: Enable false with FeedbackMode true yields false, so a
    /// stored feedback setting has no effect while physics is off.
    /// </summary>
    public bool FeedbackModeRequested => Enable && FeedbackMode;

    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        yield return () =>
        {
            sessionShell.EnablePhysics = Enable;
            // These three shell flags follow FeedbackModeRequested rather than FeedbackMode, so
            // turning physics off also clears chip stock truncation, deflection transformation and
            // spindle slowdown feedback.
            sessionShell.EnableChipStockTruncation = FeedbackModeRequested;
            sessionShell.EnableDeflectionTransformation = FeedbackModeRequested;
            sessionShell.EnableSpindleSlowdownFeedback = FeedbackModeRequested;
        };
    }

    /// <summary>
    /// When feedback is active, the title puts the feedback text after the enable text; otherwise
    /// it shows only enable or disable.
    /// </summary>
    public string GetCommandTitle(ICommandTextSource text)
        => !FeedbackModeRequested
        ? (text[new string(['P', 'h', 'y', 's', 'i', 'c', 's'])] + ": " + (Enable ? text[new string(['E', 'n', 'a', 'b', 'l', 'e'])] : text[new string(['d', 'i', 's', 'a', 'b', 'l', 'e'])]) + StringTable.Fh())
        : $"{text[new string(['P', 'h', 'y', 's', 'i', 'c', 's'])]}: {text[new string(['E', 'n', 'a', 'b', 'l', 'e'])]} {text[new string(['F', 'e', 'e', 'd', 'b', 'a', 'c', 'k'])]}{StringTable.Fh()}";
}
