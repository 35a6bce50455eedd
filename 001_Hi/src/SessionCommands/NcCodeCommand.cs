/*
 * Wraps a block of inline NC text and a display title as a session command that can be saved to
 * XML, restored from it, and run against a session. Reg stores a generator under XName in a
 * factory, and that generator calls the XML constructor, which reads the Title and NcText child
 * elements that MakeXmlSource writes. Run passes the text and title to the session shell and
 * returns its undo actions. GetCommandTitle builds the label shown for the command.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    /// <summary>NC 程式碼指令類別。</summary>
    [DisplayName(ConstDisplayName)]
    [CultureText("zh-Hant", "NC程式碼")]
    [CultureText("zh-Hans", "NC代码")]
    [CultureText("vi", "Mã NC")]
    [CultureText("ja", "NC コード")]
    [CommandCatalog(CommandCategory.Program, Order = 2)]
    public class NcCodeCommand : ITitleCommand
    {

        /// <summary>此類別的常數顯示名稱。</summary>
        public const string ConstDisplayName = "NC Code";

        /// <summary>
        /// 註冊此類別的序列化方法到指令集中。
        /// </summary>
        /// <param name="factory">指令集。若為 null，則使用預設之 XFactory.Default 。</param>
        public static void Reg(XFactory? factory = null)
        {
            // A null factory falls back to XFactory.Default, so callers can register on the shared
            // factory without naming it.
            factory = factory is null
            ? XFactory.Default
            : factory;

            // TryAdd keeps any generator already stored under XName, so calling Reg more than once
            // does no harm; the lambda uses only the element and base directory and ignores the
            // other three arguments.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new NcCodeCommand(c, d));
        }

        /// <summary>XML 存取時的名稱。</summary>
        public static string XName => XmlUtility.TypeNameFromCSharpToXml(nameof(NcCodeCommand));

        /// <summary>
        /// 從 XML 來源帶入資料的建構子。
        /// </summary>
        /// <param name="src">XML 來源。</param>
        /// <param name="baseDirectory">基礎目錄。</param>
        public NcCodeCommand(XElement src, string baseDirectory)
        {
            // A missing Title element leaves the type-derived default title in place.
            if (src.Element(System.Xml.Linq.XName.Get(nameof(Title))) is XElement title)
                this.Title = title.Value;
            // A missing NcText element leaves NcText null; a null NcText written by MakeXmlSource
            // becomes an empty element, which reads back here as an empty string rather than null.
            if (src.Element(System.Xml.Linq.XName.Get(nameof(NcText))) is XElement ncText)
                this.NcText = ncText.Value;
        }

        /// <summary>
        /// 轉換成 XML。
        /// </summary>
        /// <param name="baseDirectory">基礎目錄。</param>
        /// <param name="relFile">相對於基礎目錄的檔案。(不使用)</param>
        /// <param name="exhibitionOnly">是否只用於展示用途。(不使用)</param>
        /// <returns>XML 來源。</returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                new XElement(System.Xml.Linq.XName.Get(nameof(Title)), Title),
                new XElement(System.Xml.Linq.XName.Get(nameof(NcText)), NcText)
                );
        }

        /// <summary>
        /// 預設建構子。
        /// </summary>
        public NcCodeCommand() { }

        /// <summary>
        /// 建構子。
        /// </summary>
        /// <param name="nc">NC 程式碼</param>
        public NcCodeCommand(string nc)
        {
            NcText = nc;
        }

        /// <summary>
        /// 標題。
        /// </summary>
        public string Title { get; set; } = XmlUtility.TypeNameFromCSharpToXml(nameof(NcCodeCommand));

        /// <summary>
        /// NC 程式碼。
        /// </summary>
        public string? NcText { get; set; }

        /// <summary>
        /// 執行此指令。
        /// </summary>
        /// <param name="sessionShell">會話工具</param>
        /// <returns>復原命令集。</returns>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            return sessionShell.RunNc(NcText, Title);
        }

        /// <inheritdoc/>
        public string GetCommandTitle(ICommandTextSource text)
        {
            // The title is appended only when it is non-blank and differs from the default name;
            // for example Title "Roughing" yields the localized default name followed by
            // "(Roughing)", while a blank or default title yields the localized name alone.
            if (!String.IsNullOrWhiteSpace(Title) && Title != XmlUtility.TypeNameFromCSharpToXml(nameof(NcCodeCommand)))
                return text[XmlUtility.TypeNameFromCSharpToXml(nameof(NcCodeCommand))] + "(" + Title + ")";
            else
                return text[XmlUtility.TypeNameFromCSharpToXml(nameof(NcCodeCommand))];
        }
    }
}
