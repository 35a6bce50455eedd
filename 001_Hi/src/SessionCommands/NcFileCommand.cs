/*
 * Stores the path of an NC program file and the kind of NC it holds as a session command that
 * round-trips through XML and runs the file through the session shell. Reg adds a generator under
 * XName that calls the XML constructor, which reads back the NcFile and NcKind elements written by
 * MakeXmlSource. Run hands the path and kind to the session shell and returns its undo actions.
 * GetCommandTitle looks up the "NC File" text and puts the path in parentheses, so a null path
 * gives empty parentheses.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    /// <summary>NC 檔案指令類別。</summary>
    [DisplayName("Program File")]
    [CultureText("zh-Hant", "程式檔案")]
    [CultureText("zh-Hans", "程序文件")]
    [CultureText("vi", "Tệp chương trình")]
    [CultureText("ja", "プログラムファイル")]
    [CommandCatalog(CommandCategory.Program, Order = 0)]
    public class NcFileCommand : ITitleCommand
    {

        /// <summary>
        /// 註冊此類別的序列化方法到指令集中。
        /// </summary>
        /// <param name="factory">指令集。若為 null，則使用預設之 XFactory.Default 。</param>
        public static void Reg(XFactory? factory = null)
        {
            // A null factory falls back to XFactory.Default.
            factory = factory is null
            ? XFactory.Default
            : factory;

            // TryAdd leaves an existing generator under XName untouched, so repeated registration
            // keeps the first one.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new NcFileCommand(c, d));
        }

        /// <summary>XML 存取時的名稱。</summary>
        public static string XName => XmlUtility.TypeNameFromCSharpToXml(nameof(NcFileCommand));

        /// <summary>
        /// 從 XML 來源帶入資料的建構子。
        /// </summary>
        /// <param name="src">XML 來源。</param>
        /// <param name="baseDirectory">基礎目錄。</param>
        public NcFileCommand(XElement src, string baseDirectory)
        {
            // Without an NcFile element the path stays null.
            if (src.Element(System.Xml.Linq.XName.Get(nameof(NcFile))) is XElement ncFile)
                this.NcFile = ncFile.Value;
            var fcName = System.Xml.Linq.XName.Get(nameof(NcKind));
            // NcKind changes only when the element exists, parses and names a defined member;
            // Enum.TryParse also accepts numeric text such as "99", which IsDefined rejects when
            // no member has that value, so any such input leaves NcKind at default(NcKind).
            if (src.Element(fcName) is XElement procKind)
                if (Enum.TryParse(procKind.Value, out NcKind k))
                    if (Enum.IsDefined(k))
                        NcKind = k;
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
            // The NcKind value is written as its enum name, the text form the constructor parses
            // back.
            return new XElement(XName,
                new XElement(System.Xml.Linq.XName.Get(nameof(NcFile)), NcFile),
                new XElement(System.Xml.Linq.XName.Get(nameof(NcKind)), NcKind)
                );
        }

        /// <summary>
        /// 預設建構子。
        /// </summary>
        public NcFileCommand() { }

        /// <summary>
        /// 建構子。
        /// </summary>
        /// <param name="ncFile">NC 檔案路徑。</param>
        public NcFileCommand(string ncFile)
        {
            // Only the path is set; NcKind keeps default(NcKind) until assigned.
            NcFile = ncFile;
        }

        /// <summary>
        /// NC 檔案路徑。
        /// </summary>
        [CommandField(Label = "Program File Path", Path = CommandPathKind.InputFile)]
        [CultureText("zh-Hant", "程式檔案路徑", Key = "Program File Path")]
        [CultureText("zh-Hans", "程序文件路径", Key = "Program File Path")]
        [CultureText("vi", "Đường dẫn tệp chương trình", Key = "Program File Path")]
        [CultureText("ja", "プログラムファイルのパス", Key = "Program File Path")]
        public string? NcFile { get; set; }

        /// <summary>
        /// 程序種類。
        /// </summary>
        private NcKind _NcKind;

        /// <summary>
        /// NC 種類。
        /// </summary>
        public NcKind NcKind { get => _NcKind; set => _NcKind = value; }

        /// <summary>
        /// 執行此指令。
        /// </summary>
        /// <param name="sessionShell">會話工具</param>
        /// <returns>復原命令集。</returns>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            return sessionShell.RunNcFile(NcFile, NcKind);
        }

        /// <inheritdoc/>
        public string GetCommandTitle(ICommandTextSource text) => text["NC File"] + "(" + NcFile + ")";
    }
}
