/*
 * Wraps reading or writing of the meshed geometry file as a session command that can be saved to
 * XML and replayed. Reg installs factory generators that rebuild the command from an element
 * holding MainActionEnum and RelFile, and MakeXmlSource writes that element back out. Run turns
 * the chosen action into deferred steps that call the session shell's read or write of the file.
 * GetCommandTitle builds a localized display title from the same two settings.
 */
using Hi.CutterLocations.ClStrips;
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Hi.SessionCommands
{
    [DisplayName("Record Meshed Geometry")]
    [CultureText("zh-Hant", "記錄網格幾何")]
    [CultureText("zh-Hans", "记录网格几何")]
    [CultureText("vi", "Đọc/ghi hình học lưới")]
    [CultureText("ja", "メッシュ形状の読み書き")]
    [CommandCatalog(CommandCategory.Output, Order = 1,
        Aliases = new string[] { "Read", "Write" })]
    public class RecordMeshedGeomCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
    {
        // Falls back to XFactory.Default when no factory is given. Each generator uses only the
        // element and base directory arguments and builds through the XML constructor.
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
                factory = XFactory.Default;
            factory.Generators.TryAdd(XName,
                (XElement c, string d, string e, IProgress<IMessage> f, object[] g) =>
                {
                    return new RecordMeshedGeomCommand(c, d);
                });
            factory.Generators.TryAdd(nameof(RecordMeshedGeomCommand),
                (XElement c, string d, string e, IProgress<IMessage> f, object[] g) =>
                {
                    return new RecordMeshedGeomCommand(c, d);
                });
        }
        public static string XName
        {
            get
            {
                return nameof(RecordMeshedGeomCommand);
            }
        }
        #region operation
        // Both child elements must be present, because Element returns null for a missing one and
        // reading Value then throws. Enum.Parse throws on a name that is not a
        // RecordRuntimeGeomActionEnum member. Output of MakeXmlSource is accepted as-is, so the
        // two round-trip.
        public RecordMeshedGeomCommand(XElement src, string baseDirectory)
        {
            MainActionEnum = Enum.Parse<RecordRuntimeGeomActionEnum>(src.Element(nameof(MainActionEnum)).Value);
            RelFile = src.Element(nameof(RelFile)).Value;
        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                new XElement(nameof(MainActionEnum), MainActionEnum),
                new XElement(nameof(RelFile), RelFile));
        }
        // Action used when the command is created with the parameterless constructor.
        RecordRuntimeGeomActionEnum _mainActionEnum = RecordRuntimeGeomActionEnum.ReadOnFirstOrWrite;
        public RecordRuntimeGeomActionEnum MainActionEnum
        {
            get { return _mainActionEnum; }
            set { _mainActionEnum = value; }
        }
        // Default file name. The guarded branch of Run resolves it against the workpiece base
        // directory before checking the file.
        string _relFile = ".\\Result_MachMeshedGeom.wct";
        /// <summary>
        /// 相對於工件檔案的資料夾。
        /// </summary>
        [CommandField(Label = "Meshed Geometry File (.wct)",
            Path = CommandPathKind.InputOrOutputFile,
            Extensions = new string[] { ".wct" })]
        [CultureText("zh-Hant", "網格幾何檔案 (.wct)",
            Key = "Meshed Geometry File (.wct)")]
        [CultureText("zh-Hans", "网格几何文件 (.wct)",
            Key = "Meshed Geometry File (.wct)")]
        [CultureText("vi", "Tệp hình học lưới (.wct)",
            Key = "Meshed Geometry File (.wct)")]
        [CultureText("ja", "メッシュ形状ファイル (.wct)",
            Key = "Meshed Geometry File (.wct)")]
        public string RelFile
        {
            get { return _relFile; }
            set { _relFile = value; }
        }
        #endregion

        public RecordMeshedGeomCommand()
        {
        }

        // Iterator method: nothing runs until the caller enumerates, not even the
        // NotImplementedException for an unknown action. Each yielded Action must then be invoked
        // before any file is touched. NoAction yields no step, and every other action yields
        // exactly one.
        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            switch (MainActionEnum)
            {
                case RecordRuntimeGeomActionEnum.NoAction:
                    break;
                case RecordRuntimeGeomActionEnum.Read:
                    yield return () =>
                    {
                        sessionShell.ReadMeshedGeom(RelFile);
                    };
                    break;
                case RecordRuntimeGeomActionEnum.Write:
                    yield return () =>
                    {
                        sessionShell.WriteMeshedGeom(RelFile);
                    };
                    break;
                case RecordRuntimeGeomActionEnum.ReadOnFirstOrWrite:
                    // Guarded write. When the strip already has poses, or PathPolicy refuses write
                    // access, allowed is false. Every head check is then skipped and the write
                    // goes ahead with no warning.
                    yield return () =>
                    {
                        var baseDirectory = sessionShell.NcWorkpiece.BaseDirectory;
                        ArgumentNullException.ThrowIfNull(baseDirectory,
                            "SessionShell.NcWorkpiece.BaseDirectory");
                        var isStripNull = !sessionShell.CutterLocationFileBag.ClStrip.StripPoses.Any();
                        string outputPath = null;
                        var allowed = isStripNull
                            && PathPolicy.Current.TryResolve(baseDirectory, RelFile,
                                PathAccess.Write, out outputPath, out var outputRefusal);
                        var headCheck = allowed ? CubeTreeFile.CheckHead(outputPath) : CubeTreeFileHeadCheck.None;
                        var invalidAfterConfirm = false;
                        // A file whose head is Invalid needs the user's consent, and declining
                        // ends the step without writing. After consent the head is read again, so
                        // a file that changed in the meantime is judged on its new state.
                        if (headCheck == CubeTreeFileHeadCheck.Invalid)
                        {
                            if (!sessionShell.ConfirmOverwrite(RelFile))
                                return;
                            headCheck = CubeTreeFile.CheckHead(outputPath);
                            invalidAfterConfirm = headCheck == CubeTreeFileHeadCheck.Invalid;
                        }

                        var info = allowed ? new FileInfo(outputPath) : null;
                        // info is only dereferenced when headCheck is Valid, which requires
                        // allowed to be true, so the null FileInfo is never touched.
                        var hasValidFile = headCheck == CubeTreeFileHeadCheck.Valid
                             && info.Exists;
                        // A valid file with content is never overwritten: an error is reported and
                        // the step returns. Example: a Valid head on a 2048-byte file stops here,
                        // while a Valid head on an empty file falls through to the warning and is
                        // written.
                        if (hasValidFile && info.Length > 0)
                        {
                            MessageUtil.SystemErrorFmt(sessionShell.ShellProgress, "MeshedFile",
                                $"FilePath = {RelFile} contains meaningful data. We will not overwrite it.", null);
                            return;
                        }
                        // Warnings go out only for a file confirmed despite an Invalid head, or
                        // for a Valid file of length 0.
                        if (invalidAfterConfirm)
                            MessageUtil.SystemWarningFmt(sessionShell.ShellProgress, "MeshedFile",
                                $"FilePath = {RelFile} may be overwritten, ensure no loss of important data.", null);
                        else if (hasValidFile)
                            MessageUtil.SystemWarningFmt(sessionShell.ShellProgress, "MeshedFile",
                                $"FilePath = {RelFile} may be overwritten, ensure no loss of important data.", null);

                        sessionShell.WriteMeshedGeom(RelFile);
                    };
                    break;
                default:
                    throw new NotImplementedException("");
            }
        }
        // Example: if the lookup for Write returns "Write" and RelFile has its default value, the
        // title is the command's own text followed by ：「Write，.\Result_MachMeshedGeom.wct」. An
        // unknown action uses the class name without lookup. A blank RelFile drops the comma and
        // file part, and the bare title is returned only when the action text is also empty.
        public string GetCommandTitle(ICommandTextSource text)
        {
            var action = MainActionEnum switch
            {
                RecordRuntimeGeomActionEnum.NoAction => text[nameof(RecordRuntimeGeomActionEnum.NoAction)],
                RecordRuntimeGeomActionEnum.Read => text[nameof(RecordRuntimeGeomActionEnum.Read)],
                RecordRuntimeGeomActionEnum.Write => text[nameof(RecordRuntimeGeomActionEnum.Write)],
                RecordRuntimeGeomActionEnum.ReadOnFirstOrWrite => text[nameof(RecordRuntimeGeomActionEnum.ReadOnFirstOrWrite)],
                _ => nameof(RecordMeshedGeomCommand),
            };
            var saying = string.IsNullOrWhiteSpace(RelFile) ? action : (action + "，" + RelFile);
            if (!string.IsNullOrEmpty(saying))
                return text[nameof(RecordMeshedGeomCommand)] + "：「" + saying + "」";
            else
                return text[nameof(RecordMeshedGeomCommand)];
        }
    }
}
