/*
 * Defines a session command that, when run, asks the shell to export meshed geometry to an STL
 * file using RelFile, Resolution_mm and BalanceNeighbourLevels. Reg registers the XML constructor
 * under three element names, so documents using any of them load into this class. MakeXmlSource
 * always writes under XName. GetCommandTitle appends the output file to a localized title when one
 * is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    // Session-shell command that exports the workpiece's meshed geometry as STL.
    [DisplayName("Export Meshed Geometry To STL")]
    [CultureText("zh-Hant", "匯出網格幾何 STL")]
    [CultureText("zh-Hans", "导出网格几何 STL")]
    [CultureText("vi", "Xuất hình học lưới sang STL")]
    [CultureText("ja", "メッシュ形状の書き出し (STL)")]
    [CommandCatalog(CommandCategory.Output, Order = 2, Kind = "exportmeshedgeom")]
    public class ExportMeshedGeomToStlCommand : ITitleCommand
    {
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
                factory = XFactory.Default;
            // Each name is added with its own TryAdd. A name that is already registered keeps its
            // existing generator, while the other names are still added.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ExportMeshedGeomToStlCommand(c, d));
            factory.Generators.TryAdd("ExportMeshedGeomToStl", (c, d, e, f, g) => new ExportMeshedGeomToStlCommand(c, d));
            factory.Generators.TryAdd("NcExportMeshedGeomToStl", (c, d, e, f, g) => new ExportMeshedGeomToStlCommand(c, d));
        }

        public static string XName
        {
            get { return nameof(ExportMeshedGeomToStlCommand); }
        }

        /// <summary>
        /// XML constructor.
        /// </summary>
        public ExportMeshedGeomToStlCommand(XElement src, string baseDirectory)
        {
            // Missing elements keep the defaults: RelFile "export_meshedgeom", Resolution_mm 0 and
            // BalanceNeighbourLevels false. An empty RelFile element sets RelFile to "".
            if (src.Element(nameof(RelFile)) != null)
                this.RelFile = src.Element(nameof(RelFile)).Value;
            if (src.Element(nameof(Resolution_mm)) != null)
                this.Resolution_mm = System.Xml.XmlConvert.ToDouble(src.Element(nameof(Resolution_mm)).Value);
            if (src.Element(nameof(BalanceNeighbourLevels)) != null)
                this.BalanceNeighbourLevels = System.Xml.XmlConvert.ToBoolean(src.Element(nameof(BalanceNeighbourLevels)).Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var el = new XElement(XName,
                new XElement(nameof(RelFile), RelFile),
                new XElement(nameof(Resolution_mm), Resolution_mm));
            // The flag is written only when true. The constructor treats an absent element as
            // false, so the value still survives a save and reload.
            if (BalanceNeighbourLevels)
                el.Add(new XElement(nameof(BalanceNeighbourLevels), true));
            return el;
        }

        public ExportMeshedGeomToStlCommand() { }

        private string relFile = "export_meshedgeom";

        [CommandField(Label = "STL Output File", Path = CommandPathKind.OutputFile, Extensions = new[] { ".stl" })]
        [CultureText("zh-Hant", "STL 輸出檔案", Key = "STL Output File")]
        [CultureText("zh-Hans", "STL 输出文件", Key = "STL Output File")]
        [CultureText("vi", "Tệp STL đầu ra", Key = "STL Output File")]
        [CultureText("ja", "STL 出力ファイル", Key = "STL Output File")]
        public string RelFile
        {
            get { return relFile; }
            set { relFile = value; }
        }

        /// <summary>
        /// The field defaults to 0 unless the XML or a caller sets it. Its value is passed
        /// unchanged to the shell's export call.
        /// </summary>
        private double resolution_mm;
        public double Resolution_mm
        {
            get { return resolution_mm; }
            set { resolution_mm = value; }
        }

        private bool balanceNeighbourLevels = false;
        /// <summary>
        /// Force near-equal grain size across the whole mesh.
        /// </summary>
        [CommandField(Label = "Even Mesh")]
        [CultureText("zh-Hant", "均勻網格", Key = "Even Mesh")]
        [CultureText("zh-Hans", "均匀网格", Key = "Even Mesh")]
        [CultureText("vi", "Lưới đều", Key = "Even Mesh")]
        [CultureText("ja", "均一メッシュ", Key = "Even Mesh")]
        public bool BalanceNeighbourLevels
        {
            get { return balanceNeighbourLevels; }
            set { balanceNeighbourLevels = value; }
        }

        public System.Collections.Generic.IEnumerable<Action> Run(SessionShell sessionShell)
        {
            // The export runs only when the yielded action is invoked. RelFile, Resolution_mm and
            // BalanceNeighbourLevels are read at that moment, so changes made after Run still take
            // effect.
            yield return () => sessionShell.ExportMeshedGeomToStl(RelFile, Resolution_mm, BalanceNeighbourLevels);
        }

        public string GetCommandTitle(ICommandTextSource text)
        {
            // A null, empty or whitespace-only RelFile gives just the localized label. Example:
            // RelFile "part.stl" gives text["export_meshedgeom"] + " part.stl".
            if (!string.IsNullOrWhiteSpace(RelFile))
                return text["export_meshedgeom"] + " " + RelFile;
            return text["export_meshedgeom"];
        }

    }


}
