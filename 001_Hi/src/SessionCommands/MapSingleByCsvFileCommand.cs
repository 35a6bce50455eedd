using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Mapping;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.SessionCommands;

/// <summary>
/// Maps readings one-to-one from a CSV file into <see cref="Session"/>.
/// </summary>
[DisplayName("Map Single By CSV File")]
[CultureText("zh-Hant", "CSV 一對一映射")]
[CultureText("zh-Hans", "CSV 一对一映射")]
[CultureText("vi", "Ánh xạ một-một từ tệp CSV")]
[CultureText("ja", "CSV ファイルによる一対一の対応付け")]
[CommandCatalog(CommandCategory.Mapping, Order = 0)]
public class MapSingleByCsvFileCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    /// <summary>
    /// Registers this command with an XML factory.
    /// </summary>
    /// <param name="factory">传入的 XML 工厂实例，若为空则使用默认工厂。</param>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        // TryAdd keeps any generator already registered under XName, so repeated Reg calls are
        // harmless and an earlier registration is not overwritten. Only the element and base
        // directory are passed to the constructor.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MapSingleByCsvFileCommand(c, d));
    }

    /// <summary>
    /// XML serialization name.
    /// </summary>
    public static string XName => "SessionCommand.MapSingleByCsvFile";

    string relFile = "";
    /// <summary>
    /// Gets or sets the CSV file path.
    /// </summary>
    [CommandField(Label = "CSV File", Path = CommandPathKind.InputFile, Extensions = new[] { ".csv" })]
    [CultureText("zh-Hant", "CSV 檔案", Key = "CSV File")]
    [CultureText("zh-Hans", "CSV 文件", Key = "CSV File")]
    [CultureText("vi", "Tệp CSV", Key = "CSV File")]
    [CultureText("ja", "CSV ファイル", Key = "CSV File")]
    public string RelFile { get => relFile; set => relFile = value; }

    MapSingleCsvConfig csvConfig = new MapSingleCsvConfig();
    /// <summary>
    /// Gets or sets CSV column and unit mapping options.
    /// </summary>
    public MapSingleCsvConfig CsvConfig { get => csvConfig; set => csvConfig = value ?? new MapSingleCsvConfig(); }

    /// <summary>
    /// Gets or sets the file number column name.
    /// </summary>
    [CommandField(Label = "File Number Column")]
    [CultureText("zh-Hant", "檔案編號欄位", Key = "File Number Column")]
    [CultureText("zh-Hans", "文件编号列", Key = "File Number Column")]
    [CultureText("vi", "Cột số thứ tự tệp", Key = "File Number Column")]
    [CultureText("ja", "ファイル番号の列", Key = "File Number Column")]
    public string FileNoTag { get => CsvConfig.FileNoTag; set => CsvConfig.FileNoTag = value; }
    /// <summary>
    /// Gets or sets the line number column name.
    /// </summary>
    [CommandField(Label = "Line Number Column")]
    [CultureText("zh-Hant", "行號欄位", Key = "Line Number Column")]
    [CultureText("zh-Hans", "行号列", Key = "Line Number Column")]
    [CultureText("vi", "Cột số dòng", Key = "Line Number Column")]
    [CultureText("ja", "行番号の列", Key = "Line Number Column")]
    public string LineNoTag { get => CsvConfig.LineNoTag; set => CsvConfig.LineNoTag = value; }
    /// <summary>
    /// Gets or sets the actual time column name.
    /// </summary>
    [CommandField(Label = "Actual Time Column")]
    [CultureText("zh-Hant", "實際時間欄位", Key = "Actual Time Column")]
    [CultureText("zh-Hans", "实际时间列", Key = "Actual Time Column")]
    [CultureText("vi", "Cột thời gian thực tế", Key = "Actual Time Column")]
    [CultureText("ja", "実時刻の列", Key = "Actual Time Column")]
    public string ActualTimeTag { get => CsvConfig.ActualTimeTag; set => CsvConfig.ActualTimeTag = value; }
    /// <summary>
    /// Gets or sets the actual timecode column name.
    /// </summary>
    [CommandField(Label = "Actual Timecode Column")]
    [CultureText("zh-Hant", "實際時間碼欄位", Key = "Actual Timecode Column")]
    [CultureText("zh-Hans", "实际时间码列", Key = "Actual Timecode Column")]
    [CultureText("vi", "Cột mã thời gian thực tế", Key = "Actual Timecode Column")]
    [CultureText("ja", "実タイムコードの列", Key = "Actual Timecode Column")]
    public string ActualTimecodeTag { get => CsvConfig.ActualTimecodeTag; set => CsvConfig.ActualTimecodeTag = value; }
    /// <summary>
    /// Gets or sets the actual date-time column name.
    /// </summary>
    [CommandField(Label = "Actual Date-Time Column")]
    [CultureText("zh-Hant", "實際日期時間欄位", Key = "Actual Date-Time Column")]
    [CultureText("zh-Hans", "实际日期时间列", Key = "Actual Date-Time Column")]
    [CultureText("vi", "Cột ngày giờ thực tế", Key = "Actual Date-Time Column")]
    [CultureText("ja", "実日時の列", Key = "Actual Date-Time Column")]
    public string ActualDateTimeTag { get => CsvConfig.ActualDateTimeTag; set => CsvConfig.ActualDateTimeTag = value; }
    /// <summary>
    /// Gets or sets the simulated time column name.
    /// </summary>
    [CommandField(Label = "Simulated Time Column")]
    [CultureText("zh-Hant", "模擬時間欄位", Key = "Simulated Time Column")]
    [CultureText("zh-Hans", "仿真时间列", Key = "Simulated Time Column")]
    [CultureText("vi", "Cột thời gian mô phỏng", Key = "Simulated Time Column")]
    [CultureText("ja", "シミュレーション時刻の列", Key = "Simulated Time Column")]
    public string SimTimeTag { get => CsvConfig.SimTimeTag; set => CsvConfig.SimTimeTag = value; }
    /// <summary>
    /// Gets or sets the machine coordinate prefix.
    /// </summary>
    [CommandField(Label = "Machine Coordinate Prefix")]
    [CultureText("zh-Hant", "機械座標前綴", Key = "Machine Coordinate Prefix")]
    [CultureText("zh-Hans", "机械坐标前缀", Key = "Machine Coordinate Prefix")]
    [CultureText("vi", "Tiền tố tọa độ máy", Key = "Machine Coordinate Prefix")]
    [CultureText("ja", "機械座標のプレフィックス", Key = "Machine Coordinate Prefix")]
    public string MachineCoordinatePrefix { get => CsvConfig.MachineCoordinatePrefix; set => CsvConfig.MachineCoordinatePrefix = value; }

    /// <summary>
    /// Initializes a new instance of the <see cref="MapSingleByCsvFileCommand"/> class.
    /// </summary>
    /// <param name="src">Source XML element.</param>
    /// <param name="baseDirectory">Command file directory.</param>
    public MapSingleByCsvFileCommand(XElement src, string baseDirectory)
    {
        // RelFile keeps its empty default when the element is missing, and Run then reports it as
        // unspecified.
        if (src.Element("RelFile") is XElement e1) RelFile = e1.Value;
        // A new config is always built here, even when the element is absent. The column names are
        // then whatever MapSingleCsvConfig takes from a null element, not values carried over from
        // a previous instance.
        CsvConfig = new MapSingleCsvConfig(src.Element(MapSingleCsvConfig.XName));
    }

    /// <summary>
    /// Creates XML source for this command.
    /// </summary>
    /// <param name="baseDirectory">Base directory.</param>
    /// <param name="relFile">Relative file path.</param>
    /// <param name="exhibitionOnly">Whether the source is for exhibition only.</param>
    /// <returns>XML element of this command.</returns>
    public XElement? MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // The element names written here must match the ones the XML constructor reads, "RelFile"
        // and MapSingleCsvConfig.XName, or saved commands will not load back.
        return new XElement(XName,
            new XElement("RelFile", RelFile),
            CsvConfig.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));
    }

    /// <summary>
    /// Command that maps readings one-to-one from a CSV file.
    /// </summary>
    public MapSingleByCsvFileCommand() { }

    /// <summary>
    /// Runs the CSV one-to-one mapping command.
    /// </summary>
    /// <param name="sessionShell">Session shell.</param>
    /// <returns>Enumerable of actions to execute.</returns>
    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        // The whole run is one deferred action, so the path check and the mapping happen only when
        // the caller invokes it, not when Run is enumerated. RelFile and CsvConfig are read at
        // that moment, so edits made after Run returns still take effect.
        yield return () =>
        {
            // Empty and whitespace-only paths are refused before the session is touched, so the
            // mapping never runs against a blank name.
            if (string.IsNullOrWhiteSpace(RelFile))
            {
                MessageUtil.SystemError(sessionShell.ShellProgress, "CSV 檔案", "請指定 CSV 檔案的相對路徑。", null);
                return;
            }
            try
            {
                sessionShell.MapSingleByCsvFile(RelFile, CsvConfig);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // GetBaseException gives the innermost cause, which usually names the real parse
                // or IO problem rather than a wrapper. The full exception is still passed along
                // for the log.
                MessageUtil.SystemErrorFmt(sessionShell.ShellProgress, "CSV 檔案", $"載入 CSV 檔案 \"{RelFile}\" 的映射時出錯。{ex.GetBaseException().Message}", ex);
            }
        };
    }

    /// <inheritdoc cref="ITitleCommand"/>
    public string GetCommandTitle(ICommandTextSource text)
    {
        // A blank path leaves only the generic title, so no dangling separator is shown.
        if (!string.IsNullOrWhiteSpace(RelFile))
        {
            return $"{text["映射單個"]} {RelFile}";
        }
        return text["映射單個"];
    }
}
