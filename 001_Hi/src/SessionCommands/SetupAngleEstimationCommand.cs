/*
 * Holds the settings for estimating a tool's setup angle from a holder recording, saves them to
 * and loads them from a session XML element, and builds a one-line title for them. Reg must run
 * first so the factory can turn an element named XName back into this command through the XElement
 * constructor. The three channel booleans are the real storage; SampleFlags packs them into one
 * flag value, which is what the XML stores and what the shell receives. Run yields one deferred
 * action that checks the recording path, turns blank optional paths into null, and then either
 * arms the estimation on the SessionShell or runs it at once, depending on Timing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.MillingForces.Fittings;

namespace Hi.SessionCommands;

/// <summary>
/// Session command that estimates the tool's setup angle from a smart
/// holder's force / moment recording.
/// </summary>
[DisplayName("Setup Angle Estimation")]
[CultureText("zh-Hant", "安裝角估算")]
[CultureText("zh-Hans", "安装角估算")]
[CultureText("vi", "Ước lượng góc gá dao")]
[CultureText("ja", "取付け角の推定")]
[CultureText("zh-Hant", "下一把接觸的刀", Key = "Next Tool")]
[CultureText("zh-Hans", "下一把接触的刀", Key = "Next Tool")]
[CultureText("vi", "Dao tiếp theo", Key = "Next Tool")]
[CultureText("ja", "次に切削する工具", Key = "Next Tool")]
[CultureText("zh-Hant", "智慧刀把", Key = "Smart Holder")]
[CultureText("zh-Hans", "智能刀把", Key = "Smart Holder")]
[CultureText("vi", "Đầu kẹp thông minh", Key = "Smart Holder")]
[CultureText("ja", "インテリジェントホルダ", Key = "Smart Holder")]
[CultureText("zh-Hant", "估算", Key = "Estimate")]
[CultureText("zh-Hans", "估算", Key = "Estimate")]
[CultureText("vi", "Ước lượng", Key = "Estimate")]
[CultureText("ja", "推定", Key = "Estimate")]
[CommandCatalog(
    CommandCategory.Measurement,
    Order = 0,
    Aliases = ["Smart Holder", "Estimate"]
)]
public class SetupAngleEstimationCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    /// <summary>
    /// timing starts at the enum's zero value and useMz starts false, while useMx and useMy start
    /// true, so a fresh command's SampleFlags is Mx | My.
    /// </summary>
    private SetupAngleEstimationTiming timing;
    private bool useMz;

    /// <summary>
    /// Register the <see cref="SetupAngleEstimationCommand"/> XML constructor
    /// so it can be round-tripped through the session file.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // A null argument falls back to the shared default factory.
        factory ??= XFactory.Default;
        // TryAdd keeps an existing generator for XName, so a second Reg call leaves the first
        // registration in place; the lambda uses only the element and base directory.
        factory.Generators.TryAdd(
            XName,
            static (e, b, _, _, _) => new SetupAngleEstimationCommand(e, b)
        );
    }

    /// <summary>
    /// The matching XML element name.
    /// </summary>
    public static string XName => XmlName.SetupAngleEstimationCommand;

    /// <summary>
    /// Any negative ToolId makes GetCommandTitle show the localized "Next Tool" label instead of a
    /// T number.
    /// </summary>
    private int toolId = -1;
    private double contactSeconds = 30;
    private string shotRelFile = string.Empty;
    private bool useMx = true;
    private bool useMy = true;
    private bool applyToTool = true;
    private double outlierRatio = 0.1;
    private string knownParaRelFile = string.Empty;
    private string dstRelFile = string.Empty;

    /// <summary>
    /// Construct this instance from an XML element and a base directory.
    /// </summary>
    /// <param name="src">
    /// Data source.
    /// </param>
    /// <param name="baseDirectory">
    /// Base directory.
    /// </param>
    public SetupAngleEstimationCommand(XElement src, string baseDirectory)
    {
        // Enum.TryParse also accepts numeric strings such as "42" that name no member, so
        // IsDefined rejects them; when any check fails, Timing keeps its default.
        if (
            src.Element(XmlName.Timing) is { } v
            && Enum.TryParse(v.Value, out SetupAngleEstimationTiming t)
            && Enum.IsDefined(t)
        )
        {
            Timing = t;
        }
        if (src.Element(XmlName.ToolId) is { } t1)
        {
            // XmlConvert throws FormatException on malformed text and nothing here catches it, so
            // one bad value stops the whole load; absent elements keep the field defaults.
            ToolId = XmlConvert.ToInt32(t1.Value);
        }
        if (src.Element(XmlName.ContactSeconds) is { } t2)
        {
            ContactSeconds = XmlConvert.ToDouble(t2.Value);
        }
        if (src.Element(XmlName.ShotRelFile) is { } t3)
        {
            ShotRelFile = t3.Value;
        }
        // Parsing ignores case and accepts the comma-joined form ("Mx, My") that enum ToString
        // writes for combined flags; the setter overwrites all three channel booleans together.
        if (src.Element(XmlName.SampleFlags) is { } t4 && Enum.TryParse(t4.Value, true, out SampleFlag f))
        {
            SampleFlags = f;
        }
        if (src.Element(XmlName.ApplyToTool) is { } t5)
        {
            // Lowercasing lets "True" and "False" load as well, since XmlConvert.ToBoolean accepts
            // only lowercase "true"/"false" or "1"/"0".
            ApplyToTool = XmlConvert.ToBoolean(t5.Value.ToLowerInvariant());
        }
        if (src.Element(XmlName.OutlierRatio) is { } t6)
        {
            OutlierRatio = XmlConvert.ToDouble(t6.Value);
        }
        if (src.Element(XmlName.KnownParaRelFile) is { } t7)
        {
            KnownParaRelFile = t7.Value;
        }
        if (src.Element(XmlName.DstRelFile) is { } t8)
        {
            DstRelFile = t8.Value;
        }
    }

    /// <inheritdoc />
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // XElement writes bools and numbers in XmlConvert form and enums by their ToString names,
        // which is the same text the constructor parses back; the path strings are stored exactly
        // as held.
        return new XElement(
            XName,
            new XElement(XmlName.Timing, Timing),
            new XElement(XmlName.ToolId, ToolId),
            new XElement(XmlName.ContactSeconds, ContactSeconds),
            new XElement(XmlName.ShotRelFile, ShotRelFile),
            new XElement(XmlName.SampleFlags, SampleFlags),
            new XElement(XmlName.ApplyToTool, ApplyToTool),
            new XElement(XmlName.OutlierRatio, OutlierRatio),
            new XElement(XmlName.KnownParaRelFile, KnownParaRelFile),
            new XElement(XmlName.DstRelFile, DstRelFile)
        );
    }

    /// <summary>
    /// Leaves every field at its initializer default: tool -1, 30 s, Mx and My on, apply on, ratio
    /// 0.1, empty paths.
    /// </summary>
    public SetupAngleEstimationCommand() { }

    [CommandField]
    [CultureText("zh-Hant", "時機")]
    [CultureText("zh-Hans", "时机")]
    [CultureText("vi", "Thời điểm")]
    [CultureText("ja", "タイミング")]
    public SetupAngleEstimationTiming Timing
    {
        get => timing;
        set => timing = value;
    }

    /// <summary>
    /// Target tool id. -1 ⇒ the first tool that cuts.
    /// </summary>
    [CommandField(Label = "Tool Id (-1: the first tool that cuts)")]
    [CultureText("zh-Hant", "刀號（-1＝第一把切削的刀）", Key = "Tool Id (-1: the first tool that cuts)")]
    [CultureText("zh-Hans", "刀号（-1＝第一把切削的刀）", Key = "Tool Id (-1: the first tool that cuts)")]
    [CultureText("vi", "Số dao (-1: dao đầu tiên cắt vào phôi)", Key = "Tool Id (-1: the first tool that cuts)")]
    [CultureText("ja", "工具番号（-1：最初に切削する工具）", Key = "Tool Id (-1: the first tool that cuts)")]
    public int ToolId
    {
        get => toolId;
        set => toolId = value;
    }

    /// <summary>
    /// Contact time (s).
    /// </summary>
    [CommandField(Unit = "s")]
    [CultureText("zh-Hant", "接觸秒數")]
    [CultureText("zh-Hans", "接触秒数")]
    [CultureText("vi", "Thời gian tiếp xúc")]
    [CultureText("ja", "接触時間")]
    public double ContactSeconds
    {
        get => contactSeconds;
        set => contactSeconds = value;
    }

    /// <summary>
    /// Path to the *.csv file the holder records to.
    /// </summary>
    [CommandField(
        Label = "Recording File",
        Path = CommandPathKind.InputFile,
        Extensions = [".csv"]
    )]
    [CultureText("zh-Hant", "刀把錄製檔", Key = "Recording File")]
    [CultureText("zh-Hans", "刀把录制文件", Key = "Recording File")]
    [CultureText("vi", "Tệp bản ghi đo", Key = "Recording File")]
    [CultureText("ja", "計測データファイル", Key = "Recording File")]
    public string ShotRelFile
    {
        get => shotRelFile;
        set => shotRelFile = value;
    }

    /// <summary>
    /// Include the channel Mx in the estimate.
    /// </summary>
    [CommandField(Label = "Channel Mx")]
    [CultureText("zh-Hant", "通道 Mx", Key = "Channel Mx")]
    [CultureText("zh-Hans", "通道 Mx", Key = "Channel Mx")]
    [CultureText("vi", "Kênh Mx", Key = "Channel Mx")]
    [CultureText("ja", "Mx チャンネル", Key = "Channel Mx")]
    public bool UseMx
    {
        get => useMx;
        set => useMx = value;
    }

    /// <summary>
    /// Include the channel My in the estimate.
    /// </summary>
    [CommandField(Label = "Channel My")]
    [CultureText("zh-Hant", "通道 My", Key = "Channel My")]
    [CultureText("zh-Hans", "通道 My", Key = "Channel My")]
    [CultureText("vi", "Kênh My", Key = "Channel My")]
    [CultureText("ja", "My チャンネル", Key = "Channel My")]
    public bool UseMy
    {
        get => useMy;
        set => useMy = value;
    }

    /// <summary>
    /// Include the channel Mz in the estimate.
    /// </summary>
    [CommandField(Label = "Channel Mz")]
    [CultureText("zh-Hant", "通道 Mz", Key = "Channel Mz")]
    [CultureText("zh-Hans", "通道 Mz", Key = "Channel Mz")]
    [CultureText("vi", "Kênh Mz", Key = "Channel Mz")]
    [CultureText("ja", "Mz チャンネル", Key = "Channel Mz")]
    public bool UseMz
    {
        get => useMz;
        set => useMz = value;
    }

    /// <summary>
    /// Apply the estimate to the tool.
    /// </summary>
    [CommandField]
    [CultureText("zh-Hant", "套用到刀具")]
    [CultureText("zh-Hans", "应用到刀具")]
    [CultureText("vi", "Áp dụng cho dao")]
    [CultureText("ja", "工具に適用")]
    public bool ApplyToTool
    {
        get => applyToTool;
        set => applyToTool = value;
    }

    /// <summary>
    /// Ratio of outliers trimmed from the estimate.
    /// </summary>
    [CommandField(Ratio = true)]
    [CultureText("zh-Hant", "離群修剪比例")]
    [CultureText("zh-Hans", "离群修剪比例")]
    [CultureText("vi", "Tỷ lệ loại bỏ giá trị ngoại lai")]
    [CultureText("ja", "外れ値除外率")]
    public double OutlierRatio
    {
        get => outlierRatio;
        set => outlierRatio = value;
    }

    /// <summary>
    /// Optional known cutting parameter file. Empty ⇒ the workpiece's cutting
    /// parameter.
    /// </summary>
    [CommandField(
        Label = "Known Cutting Parameter File",
        Path = CommandPathKind.InputFile,
        Extensions = [".mp"],
        EmptyLabel = "Workpiece's Cutting Parameter"
    )]
    [CultureText("zh-Hant", "已知切削參數檔", Key = "Known Cutting Parameter File")]
    [CultureText("zh-Hans", "已知切削参数文件", Key = "Known Cutting Parameter File")]
    [CultureText("vi", "Tệp thông số cắt đã biết", Key = "Known Cutting Parameter File")]
    [CultureText("ja", "既知の切削パラメータファイル", Key = "Known Cutting Parameter File")]
    [CultureText("zh-Hant", "工件的切削參數", Key = "Workpiece's Cutting Parameter")]
    [CultureText("zh-Hans", "工件的切削参数", Key = "Workpiece's Cutting Parameter")]
    [CultureText("vi", "Thông số cắt của phôi", Key = "Workpiece's Cutting Parameter")]
    [CultureText("ja", "ワークの切削パラメータ", Key = "Workpiece's Cutting Parameter")]
    public string KnownParaRelFile
    {
        get => knownParaRelFile;
        set => knownParaRelFile = value;
    }

    /// <summary>
    /// Optional JSON report path. Empty ⇒ don't write.
    /// </summary>
    [CommandField(
        Label = "Report File (JSON)",
        Path = CommandPathKind.OutputFile,
        Extensions = [".json"],
        EmptyLabel = "No Report"
    )]
    [CultureText("zh-Hant", "報告檔（JSON）", Key = "Report File (JSON)")]
    [CultureText("zh-Hans", "报告文件（JSON）", Key = "Report File (JSON)")]
    [CultureText("vi", "Tệp báo cáo (JSON)", Key = "Report File (JSON)")]
    [CultureText("ja", "レポートファイル (JSON)", Key = "Report File (JSON)")]
    [CultureText("zh-Hant", "不寫報告", Key = "No Report")]
    [CultureText("zh-Hans", "不写报告", Key = "No Report")]
    [CultureText("vi", "Không ghi báo cáo", Key = "No Report")]
    [CultureText("ja", "レポートを書かない", Key = "No Report")]
    public string DstRelFile
    {
        get => dstRelFile;
        set => dstRelFile = value;
    }

    /// <summary>
    /// Bitwise flags of channels the sample carries; derived from
    /// <see cref="UseMx"/> / <see cref="UseMy"/> / <see cref="UseMz"/>.
    /// </summary>
    public SampleFlag SampleFlags
    {
        // Each enabled channel adds its flag; for example, UseMx true, UseMy false and UseMz true
        // give Mx | Mz.
        get => (UseMx ? SampleFlag.Mx : 0)
        | (UseMy ? SampleFlag.My : 0)
        | (UseMz ? SampleFlag.Mz : 0);
        set
        {
            // Only the Mx, My and Mz bits are kept, so any other flag bits in value are lost on
            // the next get.
            UseMx = value.HasFlag(SampleFlag.Mx);
            UseMy = value.HasFlag(SampleFlag.My);
            UseMz = value.HasFlag(SampleFlag.Mz);
        }
    }

    /// <summary>
    /// Arms the estimation at first contact or runs it by the recorded first
    /// contact, depending on <see cref="Timing"/>.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Action> Run(SessionShell sessionShell)
    {
        // Nothing runs until the caller invokes the yielded action, and the closure reads the
        // properties at that moment, so edits made after enumeration still take effect.
        yield return () =>
        {
            // A blank or whitespace-only recording path is reported as a system error, and the
            // action returns without calling the shell.
            if (string.IsNullOrWhiteSpace(ShotRelFile))
            {
                sessionShell.ShellProgress?.SystemError(
                    Texts.SetupAngleEstimationStepName,
                    Texts.ShotRelFileRequired
                );
                return;
            }

            // Blank or whitespace-only optional paths are passed to the shell as null rather than
            // as empty strings.
            var knownParaRelFile = string.IsNullOrWhiteSpace(KnownParaRelFile)
                ? null
                : KnownParaRelFile;
            var dstRelFile = string.IsNullOrWhiteSpace(DstRelFile) ? null : DstRelFile;

            try
            {
                // FirstContact only arms the shell for later; every other Timing value runs the
                // estimation immediately, with slot 0.
                if (Timing == SetupAngleEstimationTiming.FirstContact)
                {
                    sessionShell.ArmSetupAngleEstimation(
                        ToolId,
                        ContactSeconds,
                        ShotRelFile,
                        ApplyToTool,
                        dstRelFile,
                        OutlierRatio,
                        knownParaRelFile,
                        SampleFlags
                    );
                }
                else
                {
                    sessionShell.EstimateSetupAngleByFirstContact(
                        ToolId,
                        ContactSeconds,
                        ShotRelFile,
                        ApplyToTool,
                        dstRelFile,
                        OutlierRatio,
                        knownParaRelFile,
                        slot: 0,
                        SampleFlags
                    );
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it reaches the caller instead of being reported as a
                // failed estimation.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with the recording path and the innermost
                // exception's message, and the action then returns normally.
                sessionShell.ShellProgress?.SystemErrorFmt(
                    Texts.SetupAngleEstimationStepName,
                    $"{Texts.SetupAngleEstimationCouldNotRun}: {ShotRelFile}. {ex.GetBaseException().Message}",
                    ex
                );
            }
        };
    }

    /// <inheritdoc />
    public string GetCommandTitle(ICommandTextSource text)
    {
        // A zero or positive id is formatted with the invariant culture, so tool 3 is always "T3"
        // whatever the user's culture.
        var tool = ToolId < 0
            ? text[nameof(Texts.NextTool)]
            : $"T{ToolId.ToString(CultureInfo.InvariantCulture)}";
        // Timing's name is passed through SpacePascalWords and used as a key into the text source;
        // the contact time is formatted with GeneralNumberFormat under the invariant culture plus
        // SecondSuffix. For example, ToolId 3 and path a.csv give "<timing text>, T3,
        // <seconds><suffix>, a.csv".
        var tail = $"{text[Common.NameUtil.SpacePascalWords(Timing.ToString())]}, {tool}, {ContactSeconds.ToString(Texts.GeneralNumberFormat, CultureInfo.InvariantCulture)}{Texts.SecondSuffix}";
        if (!string.IsNullOrWhiteSpace(ShotRelFile))
        {
            tail += $", {ShotRelFile}";
        }
        // The localized smart-holder label, TitleSeparator and TitleSuffix wrap the tail; a blank
        // recording path is left out of the tail instead of adding an empty ", " segment.
        return $"{text[nameof(Texts.SmartHolder)]}{Texts.TitleSeparator}{tail}{Texts.TitleSuffix}";
    }
}
