using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    // Session-shell command that writes the mapped shots of each played program as a time series.
    [DisplayName("Write Shot Files")]
    [CommandCatalog(CommandCategory.Output, Order = 1)]
    public class WriteShotFilesCommand : ITitleCommand
    {
        /// <summary>
        /// TryAdd keeps a generator already registered under this name; a null factory means
        /// XFactory.Default.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new WriteShotFilesCommand(c, d));
        }

        public static string XName => nameof(WriteShotFilesCommand);

        /// <summary>
        /// An absent element keeps the property's default; XmlConvert parses the resolution
        /// culture-invariantly and throws on malformed text.
        /// </summary>
        public WriteShotFilesCommand(XElement src, string baseDirectory)
        {
            if (src.Element(nameof(RelFileTemplate)) != null)
                RelFileTemplate = src.Element(nameof(RelFileTemplate)).Value;
            if (src.Element(nameof(TimeResolution_ms)) != null)
                TimeResolution_ms = XmlConvert.ToDouble(src.Element(nameof(TimeResolution_ms)).Value);
        }

        /// <summary>
        /// Writes both fields under the element names the XML constructor reads, so a saved command
        /// loads back unchanged.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName,
                new XElement(nameof(RelFileTemplate), RelFileTemplate),
                new XElement(nameof(TimeResolution_ms), TimeResolution_ms));

        public WriteShotFilesCommand() { }

        [CommandField(Label = "Shot File Template", Path = CommandPathKind.OutputFile, Tokens = ["[NcName]"])]
        public string RelFileTemplate { get; set; } = "Output/[NcName].shot.csv";

        [CommandField(Label = "Time Resolution", Unit = "ms")]
        public double TimeResolution_ms { get; set; } = 1;

        /// <summary>
        /// Nothing is written until the caller invokes the single yielded action.
        /// </summary>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            yield return () => sessionShell.WriteShotFiles(RelFileTemplate, TimeResolution_ms);
        }

        /// <summary>
        /// The title shows the template as entered, with the [NcName] token unexpanded.
        /// </summary>
        public string GetCommandTitle(ICommandTextSource text) => $"{text["Write Shot Files"]}({RelFileTemplate})";
    }
}
