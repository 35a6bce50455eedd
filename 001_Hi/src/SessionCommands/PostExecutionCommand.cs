/*
 * Holds the settings for optional output steps (shot files, step files, optimization files,
 * CL-to-NC conversion and a geometry diff) and moves them between XML and the session. Reg
 * registers the XML constructor under XName in an XFactory, so a matching element can be rebuilt
 * into an instance. MakeXmlSource writes the same element names that constructor reads, so a saved
 * command loads back with the same values. Run then calls the SessionShell method for each enabled
 * step in a fixed order, yielding after each one.
 */
using App.Resources;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
	[DisplayName("Post-Execution")]
    [CultureText("zh-Hant", "執行後處理")]
    [CultureText("zh-Hans", "执行后处理")]
    [CultureText("vi", "Sau khi thực thi")]
    [CultureText("ja", "実行後処理")]
    [CommandCatalog(CommandCategory.Output, Order = 0)]
    public class PostExecutionCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
    {
        /// <summary>
        /// Each Enable flag in this class defaults to false, so a fresh instance makes Run yield
        /// nothing until at least one step is turned on.
        /// </summary>
        public bool EnableWriteShotFiles { get; set; } = false;
        /// <summary>
        /// PhysicsLicenseGated is set on this template and the optimization template but not on the
        /// step or NC templates; every template declares [NcName] as its token.
        /// </summary>
        [CommandField(Label = "Shot File Template", Path = CommandPathKind.OutputFile, PhysicsLicenseGated = true, Tokens = new[] { "[NcName]" })]
        public string ShotFileTemplate { get; set; } = StringTable.GetString2231();
        /// <summary>
        /// Passed with the template to WriteShotFiles; it is read and written as a double through
        /// XmlConvert.
        /// </summary>
        public double ShotFileTimeResolution_ms { get; set; } = 1;

        public bool EnableWriteStepFiles { get; set; } = false;
        [CommandField(Label = "Step File Template", Path = CommandPathKind.OutputFile, Tokens = new[] { "[NcName]" })]
        public string StepFileTemplate { get; set; } = StringTable.GetString2234();

        public bool EnableOptimizeToFiles { get; set; } = false;
        [CommandField(Label = "Optimization File Template", Path = CommandPathKind.OutputFile, PhysicsLicenseGated = true, Tokens = new[] { "[NcName]" })]
        public string OptimizationFileTemplate { get; set; } = StringTable.GetString2228();

        public bool EnableConvertClToNcFiles { get; set; } = false;
        [CommandField(Label = "NC Output Template", Path = CommandPathKind.OutputFile, Tokens = new[] { "[NcName]" })]
        [CultureText("zh-Hant", "NC 輸出範本", Key = "NC Output Template")]
        [CultureText("zh-Hans", "NC 输出模板", Key = "NC Output Template")]
        [CultureText("vi", "Mẫu tên tệp NC đầu ra", Key = "NC Output Template")]
        [CultureText("ja", "ファイル名テンプレート", Key = "NC Output Template")]
        public string ClToNcFileTemplate { get; set; } = StringTable.CachedString2635();

        public bool EnableGeomDiff { get; set; } = false;
        /// <summary>
        /// Radius handed to SessionShell.Diff, and only when EnableGeomDiff is on.
        /// </summary>
        public double GeomDiffDetectRadius_mm { get; set; } = 1;

        public PostExecutionCommand() { }

        /// <summary>
        /// Builds an instance from XML, and each property keeps its default unless its element is
        /// present, so an element holding only some settings still loads. Boolean and double values
        /// go through XmlConvert, which throws on text it cannot parse, so one malformed value
        /// stops construction. The parameter list matches the five-argument generator that Reg
        /// registers.
        /// </summary>
        public PostExecutionCommand(XElement src, string baseDirectory, string relFile, params object[] res)
        {
            string documentDir = PathUtil.GetFileDirectory(baseDirectory, relFile);

            // Either of two element names is accepted here; this element is only checked to raise
            // a warning, and it is never stored or written back by MakeXmlSource.
            var redundantElement = src.Element(StringTable.CachedString2636()) ?? src.Element(StringTable.CachedString2637());
            if (redundantElement != null && XmlConvert.ToBoolean(redundantElement.Value))
            {
                // The progress sink is looked up among the extra arguments; when there is none,
                // the warning is not reported.
                var progress = res.OfType<IProgress<Common.Messages.IMessage>>().FirstOrDefault();
                if (progress != null)
                    Common.Messages.MessageUtil.SystemWarning(progress, StringTable.CachedString2638(), StringTable.CachedString2639());
            }

            if (src.Element(StringTable.CachedString2640()) is { } x1)
                EnableWriteShotFiles = XmlConvert.ToBoolean(x1.Value);
            if (src.Element(StringTable.CachedString2641()) is { } x2)
                ShotFileTemplate = x2.Value;
            if (src.Element(StringTable.CachedString2642()) is { } x3)
                ShotFileTimeResolution_ms = XmlConvert.ToDouble(x3.Value);

            if (src.Element(StringTable.CachedString2643()) is { } x4)
                EnableWriteStepFiles = XmlConvert.ToBoolean(x4.Value);
            if (src.Element(StringTable.CachedString2644()) is { } x5)
                StepFileTemplate = x5.Value;
            
            if (src.Element(StringTable.CachedString2645()) is { } x6)
                EnableOptimizeToFiles = XmlConvert.ToBoolean(x6.Value);
            if (src.Element(StringTable.CachedString2646()) is { } x7)
                OptimizationFileTemplate = x7.Value;

            if (src.Element(StringTable.CachedString2647()) is { } x8)
                EnableConvertClToNcFiles = XmlConvert.ToBoolean(x8.Value);
            if (src.Element(StringTable.CachedString2648()) is { } x9)
                ClToNcFileTemplate = x9.Value;

            if (src.Element(StringTable.CachedString2649()) is { } x10)
                EnableGeomDiff = XmlConvert.ToBoolean(x10.Value);
            if (src.Element(StringTable.CachedString2650()) is { } x11)
                GeomDiffDetectRadius_mm = XmlConvert.ToDouble(x11.Value);
        }

        /// <summary>
        /// Element name used both as the root written by MakeXmlSource and as the key that Reg
        /// registers.
        /// </summary>
        public static string XName => StringTable.CachedString2634();

        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to the default one.
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under this name, so a second call to
            // Reg does not replace the first registration.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new PostExecutionCommand(c, d, e, f, g));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            string documentDir = PathUtil.GetFileDirectory(baseDirectory, relFile);

            return new XElement(XName,

                new XElement(StringTable.CachedString2640(), EnableWriteShotFiles),
                new XElement(StringTable.CachedString2641(), ShotFileTemplate),
                new XElement(StringTable.CachedString2642(), ShotFileTimeResolution_ms),

                new XElement(StringTable.CachedString2643(), EnableWriteStepFiles),
                new XElement(StringTable.CachedString2644(), StepFileTemplate),

                new XElement(StringTable.CachedString2645(), EnableOptimizeToFiles),
                new XElement(StringTable.CachedString2646(), OptimizationFileTemplate),

                new XElement(StringTable.CachedString2647(), EnableConvertClToNcFiles),
                new XElement(StringTable.CachedString2648(), ClToNcFileTemplate),

                new XElement(StringTable.CachedString2649(), EnableGeomDiff),
                new XElement(StringTable.CachedString2650(), GeomDiffDetectRadius_mm));
        }
        
        /// <summary>
        /// Runs as an iterator, so nothing happens until the caller enumerates it, and each enabled
        /// step is followed by a null yield that hands control back between steps. The order is
        /// shot files, step files, optimization, CL-to-NC conversion, then diff. For example, with
        /// only step files and diff enabled, the sequence yields twice.
        /// </summary>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            if (EnableWriteShotFiles) { sessionShell.WriteShotFiles(ShotFileTemplate, ShotFileTimeResolution_ms); yield return null; }
            if (EnableWriteStepFiles) { sessionShell.WriteStepFiles(StepFileTemplate); yield return null; }
            if (EnableOptimizeToFiles) { sessionShell.OptimizeToFiles(OptimizationFileTemplate); yield return null; }
            if (EnableConvertClToNcFiles) { sessionShell.ConvertClToNcFiles(ClToNcFileTemplate); yield return null; }
            if (EnableGeomDiff) { sessionShell.Diff(GeomDiffDetectRadius_mm); yield return null; }
        }
        /// <summary>
        /// The title is looked up in the supplied text source by a key from StringTable.
        /// </summary>
        public string GetCommandTitle(Common.ICommandTextSource text) => text[StringTable.CachedString2651()];
    }
}
