/*
 * Stores a machining resolution in millimetres, 0.125 by default, and applies it to a session
 * shell when run. It round-trips through an XML element with one child holding the value, and Reg
 * lets a factory rebuild it by element name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;

namespace Hi.SessionCommands
{
    /// <summary>
    /// Sets the machining resolution of the session.
    /// </summary>
    [DisplayName("Machining Resolution")]
    [CultureText("zh-Hant", "加工解析度")]
    [CultureText("zh-Hans", "加工分辨率")]
    [CultureText("vi", "Độ phân giải gia công")]
    [CultureText("ja", "加工分解能")]
    [CommandCatalog(CommandCategory.Setup)]
    public class MachiningResolutionCommand : ITitleCommand,
                                              ISessionCommand,
                                              Hi.Common.XmlUtils.IMakeXmlSource
    {
        public static void Reg(Hi.Common.XmlUtils.XFactory factory = null)
        {
            if (factory == null)
                factory = Hi.Common.XmlUtils.XFactory.Default;
            // TryAdd keeps any generator already registered under XName.
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new MachiningResolutionCommand(src, baseDirectory));
        }
        public static string XName => "MachiningResolution".GetCommandXName();

        public MachiningResolutionCommand(XElement src, string baseDirectory)
        {
            // Without the child element the 0.125 default stays; XmlConvert parses
            // culture-independently.
            if (src.Element("MachiningResolution_mm".GetCommandXName()) is not null)
                this.MachiningResolution_mm = XmlConvert.ToDouble(src.Element("MachiningResolution_mm".GetCommandXName()).Value);
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Uses the child name the XML constructor reads, so the value survives saving and
            // reloading.
            return new XElement(XName,
                                new XElement("MachiningResolution_mm".GetCommandXName(), this.MachiningResolution_mm));
        }

        double MachiningResolution_mm_ = 0.125;
        public MachiningResolutionCommand()
        {
        }

        [CommandField(Unit = "mm")]
        public double MachiningResolution_mm
        {
            get => MachiningResolution_mm_;
            set => MachiningResolution_mm_ = value;
        }

        public IEnumerable<Action> Run(Hi.MachiningProcs.SessionShell sessionShell)
        {
            // Nothing is applied until the caller invokes this action.
            yield return () =>
            {
                // The flag comes from the shell's command lookup for this command; if that yields
                // null, it is whether the value still equals 0.125.
                sessionShell.UpdateMachiningResolutionByTool(
                    this.MachiningResolution_mm,
                    sessionShell.GetCommand()?.GetCommand(this) ??
                    this.MachiningResolution_mm == 0.125);
            };
        }

        public string GetCommandTitle(ICommandTextSource text)
        {
            // Invariant culture keeps a dot separator, e.g. "=0.125 mm".
            return $"{text["加工解析度"]}={MachiningResolution_mm.ToString(System.Globalization.CultureInfo.InvariantCulture)} mm";
        }

    }
}
