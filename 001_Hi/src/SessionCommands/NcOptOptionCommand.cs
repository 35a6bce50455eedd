/*
 * Holds a set of NC optimization options as a session command that saves them to XML, loads them
 * back, and on running installs them on the session shell. Reg registers the option type's own
 * generators on the same factory before adding this command's generator under XName. The XML
 * constructor and MakeXmlSource both resolve a file directory from the base directory and relative
 * file and pass it to the nested option, so nested content is read and written against the same
 * directory.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.NcOpt;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    /// <summary>NC 優化設定指令類別。</summary>
    [DisplayName("NC Optimization Config")]
    [CultureText("zh-Hant", "NC優化設定")]
    [CultureText("zh-Hans", "NC优化设定")]
    [CultureText("vi", "Cấu hình tối ưu hóa NC")]
    [CultureText("ja", "NC 最適化設定")]
    [CommandCatalog(CommandCategory.Optimization, Order = 0)]
    public class NcOptOptionCommand : ITitleCommand
    {
        /// <summary>
        /// Registers this command and its nested option type on a factory, using XFactory.Default
        /// when none is given.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory = factory is null
            ? XFactory.Default
            : factory;

            // Registering NcOptOption here lets one Reg call prepare a factory for both the
            // command and the option it contains.
            NcOptOption.Reg(factory);

            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new NcOptOptionCommand(c, d, e, f, g));
        }

        /// <summary>
        /// XML 存取時的名稱。
        /// </summary>
        public static string XName => XmlUtility.TypeNameFromCSharpToXml(nameof(NcOptOptionCommand));

        /// <summary>
        /// NC 優化設定。
        /// </summary>
        private NcOptOption _NcOptOption = new NcOptOption();

        /// <summary>
        /// 從 XML 來源帶入資料的方法。
        /// </summary>
        /// <param name="src">XML 來源。</param>
        /// <param name="baseDirectory">基準路徑。</param>
        public NcOptOptionCommand(XElement src, string baseDirectory, string? relFile, IProgress<Common.Messages.IMessage>? progress, object?[] res)
        {
            string fileDir = Common.PathUtils.PathUtil.GetFileDirectory(baseDirectory, relFile);
            // Without an NcOptOption child the property keeps the empty option created at the
            // field's declaration.
            if (src.Element(System.Xml.Linq.XName.Get(nameof(NcOptOption))) is XElement el)
                NcOptOption = XFactory.GenByChild<NcOptOption>(el, fileDir, progress, true, res);
        }

        /// <summary>
        /// 轉換成 XML。
        /// </summary>
        /// <param name="baseDirectory">基礎目錄。</param>
        /// <param name="relFile">相對於基礎目錄的檔案。</param>
        /// <param name="exhibitionOnly">是否只用於展示用途。</param>
        /// <returns>XML 來源。</returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            string fileDir = Common.PathUtils.PathUtil.GetFileDirectory(baseDirectory, relFile);
            // The nested option is written with a null relative file, since fileDir already
            // carries the directory; a null option gives an empty element.
            return new XElement(XName, new XElement(System.Xml.Linq.XName.Get(nameof(NcOptOption)),
                NcOptOption?.MakeXmlSource(fileDir, null, exhibitionOnly)
                ));
        }

        /// <summary>
        /// NC 優化設定。
        /// </summary>
        public NcOptOption NcOptOption { get => _NcOptOption; set => _NcOptOption = value; }

        /// <summary>
        /// 預設建構子。
        /// </summary>
        public NcOptOptionCommand() { }

        /// <summary>
        /// 執行此指令。
        /// </summary>
        /// <param name="sessionShell">會話工具</param>
        /// <returns>復原命令集。</returns>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            // Because this method is an iterator, the assignment runs only when the caller
            // enumerates the result, and that enumeration yields no undo actions; the session
            // shell receives the result of Duplicate, or null when the option is null.
            sessionShell.NcOptOption = NcOptOption?.Duplicate();
            yield break;
        }

        /// <summary>
        /// 取得標題。
        /// </summary>
        /// <param name="text">文字來源。</param>
        public string GetCommandTitle(ICommandTextSource text) => text["NC Optimization Config"];
    }
}
