/*
 * Sets which machining motion resolution the session uses. The resolution object is read from and
 * written to XML as the child of a MachiningMotionResolution element, and it defaults to the
 * feed-per-cycle kind. It is assigned to the session shell only when the action from Run is
 * invoked. GetCommandTitle appends the localized name of the three known resolution kinds to the
 * command title.
 */
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Numerical.MachiningMotionResolutionUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    [DisplayName("Machining Motion Resolution")]
    [Hi.Common.CultureTextAttribute("zh-Hant", "運動解析度")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "运动分辨率")]
    [Hi.Common.CultureTextAttribute("vi", "Độ phân giải chuyển động")]
    [Hi.Common.CultureTextAttribute("ja", "移動分解能")]
    [Hi.Common.CultureTextAttribute("zh-Hant", "每轉進給", Key = "Feed Per Cycle")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "每转进给", Key = "Feed Per Cycle")]
    [Hi.Common.CultureTextAttribute("vi", "Lượng chạy dao mỗi vòng", Key = "Feed Per Cycle")]
    [Hi.Common.CultureTextAttribute("ja", "1 回転当たりの送り", Key = "Feed Per Cycle")]
    [Hi.Common.CultureTextAttribute("zh-Hant", "每刃進給", Key = "Feed Per Tooth")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "每刃进给", Key = "Feed Per Tooth")]
    [Hi.Common.CultureTextAttribute("vi", "Lượng chạy dao mỗi răng", Key = "Feed Per Tooth")]
    [Hi.Common.CultureTextAttribute("ja", "1 刃當たりの送り", Key = "Feed Per Tooth")]
    [Hi.Common.CultureTextAttribute("zh-Hant", "固定", Key = "Fixed")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "固定", Key = "Fixed")]
    [Hi.Common.CultureTextAttribute("vi", "Cố định", Key = "Fixed")]
    [Hi.Common.CultureTextAttribute("ja", "固定", Key = "Fixed")]
    [CommandCatalog(CommandCategory.Setup, Order = 1)]
    public class MachiningMotionResolutionCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
    {
        public static void Reg(XFactory factory = default)
        {
            if (default == factory)
            {
                factory = XFactory.Default;
            }

            // The three resolution kinds are registered on the same factory as this command, so
            // their XML forms can be generated from it.
            Hi.Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution.Reg(factory);
            Hi.Numerical.MachiningMotionResolutionUtils.FeedPerToothMachiningMotionResolution.Reg(factory);
            Hi.Numerical.MachiningMotionResolutionUtils.FixedMachiningMotionResolution.Reg(factory);

            // The generator forwards the element, base directory, relative file and progress, and
            // ignores the last argument.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => { return new MachiningMotionResolutionCommand(c, d, e, f); });
        }
        public static string XName { get => nameof(MachiningMotionResolutionCommand); }
        private IMachiningMotionResolution _MachiningMotionResolution = new Hi.Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution();

        public MachiningMotionResolutionCommand(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress)
        {
            // This directory comes from the base directory and relative file. It is passed to the
            // resolution's loading and saving together with a null relative file.
            var fileDir = PathUtil.GetFileDirectory(baseDirectory, relFile);
            // Without this element, the field default of FeedPerCycleMachiningMotionResolution
            // remains in place.
            if (src.Element(nameof(MachiningMotionResolution)) is not null)
            {
                MachiningMotionResolution = XFactory.GenByChild<IMachiningMotionResolution>(src.Element(nameof(MachiningMotionResolution)), fileDir, progress);
            }

        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var fileDir = PathUtil.GetFileDirectory(baseDirectory, relFile);
            return new XElement(XName,
                new XElement(nameof(MachiningMotionResolution), MachiningMotionResolution.MakeXmlSource(fileDir, null, exhibitionOnly))
                );
        }

        public MachiningMotionResolutionCommand()
        {
        }
        public IMachiningMotionResolution MachiningMotionResolution { get => _MachiningMotionResolution; set => _MachiningMotionResolution = value; }
        public IEnumerable<Action> Run(Hi.MachiningProcs.SessionShell sessionShell)
        {
            yield return () =>
            {
                // The assignment happens when the action is invoked, so actions that a list runs
                // after this one see the new resolution.
                sessionShell.MachiningMotionResolution = MachiningMotionResolution;
            };
        }
        /// <inheritdoc />
        public string GetCommandTitle(Hi.Common.ICommandTextSource text)
        {
            string displayName;
            // Type patterns pick the localized kind name. A null value or any other implementation
            // falls to the default case and yields the bare title.
            switch (MachiningMotionResolution)
            {
                case FeedPerCycleMachiningMotionResolution:
                    displayName = text[FeedPerCycleMachiningMotionResolution.ConstDisplayName];
                    break;
                case FeedPerToothMachiningMotionResolution:
                    displayName = text[FeedPerToothMachiningMotionResolution.ConstDisplayName];
                    break;
                case FixedMachiningMotionResolution:
                    displayName = text[FixedMachiningMotionResolution.ConstDisplayName];
                    break;
                default:
                    displayName = string.Empty;
                    break;
            }

            if (!string.IsNullOrEmpty(displayName))
            {
                // Example: a FixedMachiningMotionResolution gives the localized
                // machining-resolution text, a colon, and then the localized text for the fixed
                // kind.
                return $"{text[TextResourceManager.Keys.Command.machiningresolution]}:{displayName}";
            }
            return text[TextResourceManager.Keys.Command.machiningresolution];
        }
    }
}
