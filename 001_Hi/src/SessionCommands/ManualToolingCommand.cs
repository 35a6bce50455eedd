/*
 * Holds a tool number for a manual tool change, reads and writes it as XML under XName, and is
 * registered with XFactory through Reg. Run hands back one deferred action. When invoked, that
 * action either warns about a tool number below 1 or asks the session shell to play the tooling
 * teleport for that number. GetCommandTitle appends the number to the translated display name only
 * when the number is valid.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Hi.SessionCommands {
    /// <summary>
    /// 手動裝刀。
    /// </summary>
    [DisplayName(ConstDisplayName)]
    [CultureText("zh-Hant", "手動裝刀")]
    [CultureText("zh-Hans", "手动装刀")]
    [CultureText("vi", "Lắp dao thủ công")]
    [CultureText("ja", "手動工具装着")]
    [CultureText("zh-Hant", "換刀", Key = "Tool Change")]
    [CultureText("zh-Hans", "换刀", Key = "Tool Change")]
    [CultureText("vi", "Thay dao", Key = "Tool Change")]
    [CultureText("ja", "工具交換", Key = "Tool Change")]
    [CommandCatalog(CommandCategory.Program, Order = 1, Aliases = ["Tool Change"])]
    public class ManualToolingCommand : ITitleCommand, ISessionCommand, IMakeXmlSource {
        public const string ConstDisplayName = "Manual Tooling";
        public static void Reg(XFactory? factory = null) {
            factory ??= XFactory.Default;
            // TryAdd leaves an existing generator for the same XName in place. The lambda uses
            // only the element and base directory.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ManualToolingCommand(c, d));
        }
        public static string XName => RalroTra.XmlNames.ManualTooling;
        public ManualToolingCommand(XElement src, string baseDirectory) {
            // Without a Tool element, ToolId stays 0, which Run rejects. XmlConvert.ToInt32 throws
            // on text that is not an integer.
            if (src.Element(RalroTra.XmlNames.Tool) is not null) {
                ToolId = XmlConvert.ToInt32(src.Element(RalroTra.XmlNames.Tool)!.Value);
            }
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            return new XElement(XName,
                new XElement(RalroTra.XmlNames.Tool, ToolId));
        }

        // 刀號 property
        private int _toolId;

        [CommandField]
        [CultureText("zh-Hant", "刀號", Key = "Tool Id")]
        [CultureText("zh-Hans", "刀号", Key = "Tool Id")]
        [CultureText("vi", "Số dao", Key = "Tool Id")]
        [CultureText("ja", "工具番号", Key = "Tool Id")]
        public int ToolId {
            get => _toolId;
            set => _toolId = value;
        }

        /// <summary>
        /// Nothing runs here. The caller must enumerate the sequence and invoke the single action
        /// it yields.
        /// </summary>
        public IEnumerable<Action>? Run(SessionShell sessionShell) {
            yield return () => {
                if (ToolId < 1) {
                    ShellProgress? progress = sessionShell.ShellProgress;
                    // With no progress object, an invalid tool number is dropped silently and no
                    // warning is issued.
                    if (progress == null) return;
                    MessageUtil.ConfigurationWarningFmt(progress, "手動裝刀指令", $"手動裝刀指令失敗：刀號 {ToolId} 不合法。");
                } else {
                    sessionShell.PlayToolingTeleport(ToolId);
                }
            };
        }

        public ManualToolingCommand() { }

        public string GetCommandTitle(ICommandTextSource text) {
            // Uses the same validity test as Run. For ToolId 3, the title is the looked-up text
            // for "Manual Tooling" followed by " (3)", formatted with the invariant culture.
            if (ToolId >= 1) {
                return text[ConstDisplayName] + " (" + ToolId.ToString(CultureInfo.InvariantCulture) + ")";
            }
            return text[ConstDisplayName];
        }
    }
}
