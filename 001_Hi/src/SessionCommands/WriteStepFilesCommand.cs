using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    // Session-shell command that writes the step series of each played program.
    [DisplayName("Write Step Files")]
    [CommandCatalog(CommandCategory.Output, Order = 0)]
    public class WriteStepFilesCommand : ITitleCommand
    {
        /// <summary>
        /// TryAdd keeps a generator already registered under this name; a null factory means
        /// XFactory.Default.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new WriteStepFilesCommand(c, d));
        }

        public static string XName => nameof(WriteStepFilesCommand);

        /// <summary>
        /// An absent template element keeps the default template.
        /// </summary>
        public WriteStepFilesCommand(XElement src, string baseDirectory)
        {
            if (src.Element(nameof(RelFileTemplate)) != null)
                RelFileTemplate = src.Element(nameof(RelFileTemplate)).Value;
        }

        /// <summary>
        /// Writes the template under the element name the XML constructor reads.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName, new XElement(nameof(RelFileTemplate), RelFileTemplate));

        public WriteStepFilesCommand() { }

        [CommandField(Label = "Step File Template", Path = CommandPathKind.OutputFile, Tokens = ["[NcName]"])]
        public string RelFileTemplate { get; set; } = "Output/[NcName].step.csv";

        /// <summary>
        /// Nothing is written until the caller invokes the single yielded action.
        /// </summary>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            yield return () => sessionShell.WriteStepFiles(RelFileTemplate);
        }

        public string GetCommandTitle(ICommandTextSource text) => $"{text["Write Step Files"]}({RelFileTemplate})";
    }
}
