/*
 * Holds an ordered list of session commands, each wrapped with an enabled flag, and runs them as
 * one flat sequence of actions. Loading from XML accepts the current CommandEntryList form and the
 * older _DepreciatedCommandList form. It resolves child paths against the directory of the source
 * file, then replaces every top-level PreSettingCommand with the entries it expands to.
 * Serialization always writes the CommandEntryList form, so a list loaded from the older form
 * saves in the current one. Reg registers every contained command type on the same factory as the
 * list.
 */
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    /// <summary>
    /// 清單指令。
    /// 內部包含一組 EnablingWrapper 包裝的子指令，依序執行。
    /// 支援將子指令展開為 XML 元素進行序列化還原。
    /// </summary>
    [DisplayName(ConstDisplayName)]
    [Hi.Common.CultureTextAttribute("zh-Hant", "清單")]
    [Hi.Common.CultureTextAttribute("zh-Hans", "列表")]
    [Hi.Common.CultureTextAttribute("vi", "Danh sách")]
    [Hi.Common.CultureTextAttribute("ja", "リスト")]
    [CommandCatalog(CommandCategory.Flow, Order = 0)]
    public partial class ListCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
    {
        public const string ConstDisplayName = "List";
        public static void Reg(XFactory factory = default)
        {
            if (default == factory)
            {
                factory = XFactory.Default;
            }

            // Every command type a list may hold is registered here on the same factory that
            // receives the list's own generators.
            ScriptCommand.Reg(factory);
            NcCodeCommand.Reg(factory);
            ManualToolingCommand.Reg(factory);
            NcFileCommand.Reg(factory);
            NcOptOptionCommand.Reg(factory);
            OptimizeToFilesCommand.Reg(factory);
            GeomDiffCommand.Reg(factory);
            WriteStepFilesCommand.Reg(factory);
            WriteShotFilesCommand.Reg(factory);
            ExportMeshedGeomToStlCommand.Reg(factory);
            RecordMeshedGeomCommand.Reg(factory);
            MachiningMotionResolutionCommand.Reg(factory);
            MachiningResolutionCommand.Reg(factory);
            CollisionDetectionCommand.Reg(factory);
            PauseOnFailureCommand.Reg(factory);
            PhysicsCommand.Reg(factory);
            MapSingleByCsvFileCommand.Reg(factory);
            MapSeriesByCsvFileCommand.Reg(factory);
            SetupAngleEstimationCommand.Reg(factory);
            RecordNcResultCommand.Reg(factory);
            ReviewNcResultCommand.Reg(factory);
            PreSettingCommand.Reg(factory);
            PostExecutionCommand.Reg(factory);

            factory.Generators.TryAdd(XName, (c, d, e, f, g) => { return new ListCommand(c, d, e, f, g); });
            // The XTag form builds a list only from NcFileCommand children, creating each file
            // command from that child's text value.
            factory.Generators.TryAdd(XTag, (c, d, e, f, g) => new ListCommand
            {
                CommandEntryList = c.Elements(nameof(NcFileCommand)).Select<XElement, EnablingWrapper>(c => new EnablingWrapper(new NcFileCommand(c.Value))).ToList(),
            });
        }
        public static string XName { get => nameof(ListCommand); }
        // 建構函式，從 XML 元素還原指令, 並依序建立子指令。
        // 若遇到 PreSettingCommand 子項目，會將其內容直接展開並插入至清單中，以保留 PreSettingCommand 的等效功能。
        public ListCommand(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] res)
        {
            // Children are built with this directory and a null relative file, so their paths
            // resolve against the folder of the file this list came from. MakeXmlSource uses the
            // same pair when saving.
            var fileDir = PathUtil.GetFileDirectory(baseDirectory, relFile);
            Title = src.Element(nameof(Title))?.Value ?? string.Empty;
            // If neither list element is present, CommandEntryList stays the empty list from its
            // field initializer.
            if (src.Element(nameof(CommandEntryList)) is not null)
            {
                CommandEntryList = src
                    .Element(nameof(CommandEntryList))
                    .Elements()
                    .Select(c => new EnablingWrapper(c, fileDir, null, progress, res))
                    .ToList()
                    ;
            }
            else if (src.Element(nameof(_DepreciatedCommandList)) is not null)
            {
                // The older form stores bare commands, so each one is generated directly as an
                // ISessionCommand and then wrapped.
                CommandEntryList = src
                    .Element(nameof(_DepreciatedCommandList))
                    .Elements()
                    .Select(c => new EnablingWrapper(XFactory.Gen<ISessionCommand>(c, fileDir, progress, true, res)))
                    .ToList()
                    ;
            }
            ExpandPreSettingSubCommands();
        }
        // 將清單中的 PreSettingCommand 展開為其內部的多個指令, 以確保平面清單結構。
        private void ExpandPreSettingSubCommands()
        {
            // Walking from the end keeps indices below i valid after each replacement, and the
            // inserted entries are never revisited, so only top-level PreSettingCommands expand.
            // Example: [A, P, B], where P expands to [X, Y], becomes [A, X, Y, B] at i = 1, and
            // then i = 0 checks A.
            for (int i = CommandEntryList.Count - 1; i >= 0; i--)
            {
                // Null wrappers and wrappers holding any other command stay in place unchanged.
                if (CommandEntryList[i]?.Command is not PreSettingCommand pre)
                {
                    continue;
                }

                var expanded = pre.ExpandToEntries(CommandEntryList[i].IsEnabled);
                CommandEntryList.RemoveAt(i);
                CommandEntryList.InsertRange(i, expanded);
            }
        }
        // 將指令及子指令序列化為 XML 元素。
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var fileDir = PathUtil.GetFileDirectory(baseDirectory, relFile);
            return new XElement(XName,
                new object[]
                {
                    string.IsNullOrWhiteSpace(Title) ? null : new XElement(nameof(Title), Title),
                    new XElement(nameof(CommandEntryList),
                        CommandEntryList?.Select(c => c.MakeXmlSource(fileDir, null, exhibitionOnly))
                    )
                });
        }
        public ListCommand()
        {
        }
        /// <summary>
        /// 依序執行所有已啟用的子指令，彙總其回傳的 Action 序列。
        /// 在動作層檢查取消請求，使中斷可在指令邊界立即生效。
        /// </summary>
        public IEnumerable<Action> Run(MachiningProcs.SessionShell sessionShell)
        {
            // Run is a lazy iterator that resumes between the actions the caller invokes. It walks
            // a snapshot, so actions that change CommandEntryList do not disturb this enumeration.
            var list = new List<EnablingWrapper>(CommandEntryList);
            foreach (var entry in list)
            {
                // Null entries, entries without a command, and disabled entries are all skipped.
                if (entry?.Command is not { } command || !entry.IsEnabled)
                {
                    continue;
                }
                // Cancellation is checked once before each enabled entry's actions are produced,
                // not between actions of the same entry. A null shell skips the check.
                sessionShell?.CancellationToken.ThrowIfCancellationRequested();
                foreach (var action in entry.Command.Run(sessionShell))
                {
                    yield return action;
                }
            }
        }
        /// <inheritdoc />
        public string GetCommandTitle(Hi.Common.ICommandTextSource text)
        {
            if (!string.IsNullOrWhiteSpace(Title))
            {
                // Example: a Title of "Roughing" gives the localized list text followed by
                // ":Roughing".
                return $"{text[TextResourceManager.Keys.Command.list]}:{Title}";
            }
            return text[TextResourceManager.Keys.Command.list];
        }
        /// <summary>
        /// 內部子指令封裝，每個條目包含一個指令物件與啟用狀態。
        /// </summary>
        public List<EnablingWrapper> CommandEntryList { get => _CommandEntryList; set => _CommandEntryList = value; }

        /// <summary>使用者自訂標題。</summary>
        public string Title { get => _Title; set => _Title = value; }

        string _Title = string.Empty;
        List<EnablingWrapper> _CommandEntryList = new List<EnablingWrapper>();
    }
}
