/*
 * Holds the general session settings and applies them to a SessionShell in one step. These are an
 * optional meshed geometry file, the machining resolution, the motion resolution model, and the
 * collision, pause-on-failure and physics switches. The XML constructor, registered through Reg,
 * and MakeXmlSource map the same properties to XML, so a saved command reloads; two of the
 * settings are also read under alternate element names. ExpandToEntries splits the same values
 * into separate single-setting commands, each wrapped with an enabling flag.
 */
using App.Resources;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Numerical.MachiningMotionResolutionUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    [DisplayName("General Config")]
    [CultureText("zh-Hant", "一般設定")]
    [CultureText("zh-Hans", "一般设定")]
    [CultureText("vi", "Cấu hình chung")]
    [CultureText("ja", "全般設定")]
    public class PreSettingCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
    {
        public bool EnableReadMeshedGeom { get; set; } = false;
        public string MeshedGeomFile { get; set; } = null;
        /// <summary>
        /// The default 0.125 mm equals 1/8 exactly in binary floating point, so the equality test
        /// against 1/8d in Run is true for an untouched instance.
        /// </summary>
        public double MachiningResolution_mm { get; set; } = 125 / 1000d;
        public IMachiningMotionResolution MachiningMotionResolution { get; set; } = new FeedPerCycleMachiningMotionResolution();
        public bool EnableCollisionDetection { get; set; } = true;
        public bool EnablePauseOnFailure { get; set; } = false;
        public bool EnablePhysics { get; set; } = true;

        public PreSettingCommand() { }

        /// <summary>
        /// Unlike the post-execution constructor, progress arrives as its own parameter. The first
        /// two settings try a primary element name and fall back to an alternate one, while the
        /// rest use a single name. Missing elements leave the defaults in place, and malformed bool
        /// or double text makes XmlConvert throw.
        /// </summary>
        public PreSettingCommand(XElement src, string baseDirectory, string relFile, IProgress<Common.Messages.IMessage> progress, object[] res)
        {
            string documentDir = PathUtil.GetFileDirectory(baseDirectory, relFile);

            if (src.Element(StringTable.CachedString2653()) is { } x1) EnableReadMeshedGeom = XmlConvert.ToBoolean(x1.Value);
            else if (src.Element(StringTable.CachedString2654()) is { } x1c) EnableReadMeshedGeom = XmlConvert.ToBoolean(x1c.Value);
            if (src.Element(StringTable.CachedString2655()) is { } x2) MeshedGeomFile = x2.Value;
            else if (src.Element(StringTable.CachedString2656()) is { } x2c) MeshedGeomFile = x2c.Value;
            if (src.Element(StringTable.CachedString2606()) is { } x3) MachiningResolution_mm = XmlConvert.ToDouble(x3.Value);
            // documentDir is handed to the factory as the base directory for building the nested
            // child element.
            if (src.Element(StringTable.CachedString2600()) is { } x4) MachiningMotionResolution = XFactory.GenByChild<IMachiningMotionResolution>(x4, documentDir, progress, true);
            if (src.Element(StringTable.GetString2414()) is { } x5) EnableCollisionDetection = XmlConvert.ToBoolean(x5.Value);
            if (src.Element(StringTable.GetString2415()) is { } x6) EnablePauseOnFailure = XmlConvert.ToBoolean(x6.Value);
            if (src.Element(StringTable.CachedString2657()) is { } x7) EnablePhysics = XmlConvert.ToBoolean(x7.Value);
        }

        public static string XName => StringTable.CachedString2652();

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new PreSettingCommand(c, d, e, f, g));
        }

        /// <summary>
        /// Only the primary element names are written, so a file that used the alternate names
        /// comes out in the primary form after a save. A null MeshedGeomFile produces an empty
        /// element, which reads back as an empty string rather than null. The motion resolution is
        /// nested only if it implements IMakeXmlSource; otherwise its element is left empty.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            string documentDir = PathUtil.GetFileDirectory(baseDirectory, relFile);

            return new XElement(XName,
                new XElement(StringTable.CachedString2653(), EnableReadMeshedGeom),
                new XElement(StringTable.CachedString2655(), MeshedGeomFile),
                new XElement(StringTable.CachedString2606(), MachiningResolution_mm),
                new XElement(StringTable.CachedString2600(), (MachiningMotionResolution as IMakeXmlSource)?.MakeXmlSource(documentDir, null, exhibitionOnly)),
                new XElement(StringTable.GetString2414(), EnableCollisionDetection),
                new XElement(StringTable.GetString2415(), EnablePauseOnFailure),
                new XElement(StringTable.CachedString2657(), EnablePhysics));
        }
        
        /// <summary>
        /// Applies every setting in one pass and yields once. The meshed geometry file is read
        /// first and only when enabled. The second SetMachiningResolution argument is true only for
        /// exactly 1/8 mm: 0.125 gives true and 0.1 gives false.
        /// </summary>
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            if (EnableReadMeshedGeom)
                sessionShell.ReadMeshedGeom(MeshedGeomFile);
            sessionShell.SetMachiningResolution(MachiningResolution_mm, MachiningResolution_mm == 1 / 8d);
            sessionShell.MachiningMotionResolution = MachiningMotionResolution;
            sessionShell.EnableCollisionDetection = EnableCollisionDetection;
            sessionShell.EnablePauseOnFailure = EnablePauseOnFailure;
            sessionShell.EnablePhysics = EnablePhysics;
            yield return null;
        }
        public string GetCommandTitle(Common.ICommandTextSource text) => text[StringTable.CachedString2658()];

        /// <summary>
        /// Produces five or six wrapped commands. The meshed-geometry read entry appears only if
        /// reading is enabled or a file name is set, and the other five always appear with
        /// IsEnabled equal to isEnabled.
        /// </summary>
        public List<EnablingWrapper> ExpandToEntries(bool isEnabled)
        {
            List<EnablingWrapper> entries = new List<EnablingWrapper>();
            
            // For example, EnableReadMeshedGeom false with a file name set still adds this entry,
            // but disabled, keeping the name; a null name is stored as an empty string.
            if (EnableReadMeshedGeom || !string.IsNullOrWhiteSpace(MeshedGeomFile))
                entries.Add(new EnablingWrapper(new RecordMeshedGeomCommand { MainActionEnum = RecordRuntimeGeomActionEnum.Read, RelFile = MeshedGeomFile ?? string.Empty }) { IsEnabled = isEnabled && EnableReadMeshedGeom });
            entries.Add(new EnablingWrapper(new MachiningResolutionCommand() { MachiningResolution_mm = MachiningResolution_mm }) { IsEnabled = isEnabled });
            entries.Add(new EnablingWrapper(new MachiningMotionResolutionCommand { MachiningMotionResolution = MachiningMotionResolution }) { IsEnabled = isEnabled });
            entries.Add(new EnablingWrapper(new CollisionDetectionCommand { Enable = EnableCollisionDetection }) { IsEnabled = isEnabled });
            entries.Add(new EnablingWrapper(new PauseOnFailureCommand { Enable = EnablePauseOnFailure }) { IsEnabled = isEnabled });
            entries.Add(new EnablingWrapper(new PhysicsCommand { Enable = EnablePhysics }) { IsEnabled = isEnabled });
            
            return entries;
        }
    }
}
