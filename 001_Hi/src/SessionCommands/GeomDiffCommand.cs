/*
 * Wraps a geometry-difference step as a session command. It reads and writes one detect radius in
 * millimetres as XML, and Run yields a single deferred action that passes that radius to the
 * session shell's Diff call.
 */
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    /// <summary>
    /// 幾何差異指令。
    /// </summary>
    [DisplayName(ConstDisplayName)]
    [Hi.Common.CultureTextAttribute("zh-Hant", "幾何差異")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "几何差异")]
    [Hi.Common.CultureTextAttribute("vi", "Sai lệch hình học")]
    [Hi.Common.CultureTextAttribute("ja", "形状差分")]
    public class GeomDiffCommand : ISessionCommand, IMakeXmlSource
    {
        public const string ConstDisplayName = "Geometry Difference";
        public static void Reg(XFactory factory = default)
        {
            // A null factory argument falls back to XFactory.Default, so calling Reg() with no
            // argument registers on the shared factory.
            if (default == factory)
            {
                factory = XFactory.Default;
            }

            // The generator uses only the element and the base directory and ignores the remaining
            // arguments.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => { return new GeomDiffCommand(c, d); });
        }
        public static string XName { get => nameof(GeomDiffCommand); }

        private double _DetectRadius_mm = 1;

        // 建構函式，從 XML 讀取偵測半徑參數。
        public GeomDiffCommand(XElement src, string baseDirectory)
        {
            if (src.Element(nameof(DetectRadius_mm)) is not null)
            {
                DetectRadius_mm = XmlConvert.ToDouble(src.Element(nameof(DetectRadius_mm)).Value);
            }
        }

        // 將目前設定序列化為 XML 元素。
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                new XElement(nameof(DetectRadius_mm), DetectRadius_mm)
                );
        }
        public GeomDiffCommand()
        {
        }
        /// <summary>
        /// 偵測半徑（mm）。
        /// </summary>
        public double DetectRadius_mm { get => _DetectRadius_mm; set => _DetectRadius_mm = value; }

        public IEnumerable<Action> Run(Hi.MachiningProcs.SessionShell sessionShell)
        {
            // Diff runs only when the caller invokes the action, and it reads the radius at that
            // moment rather than when Run is enumerated.
            yield return () =>
            {
                sessionShell.Diff(DetectRadius_mm);
            };
        }
    }
}
