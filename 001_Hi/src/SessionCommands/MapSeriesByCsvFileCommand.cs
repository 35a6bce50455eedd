/*
 * Stores a relative CSV path, a cycle sampling mode and a MapSeriesCsvConfig of column names, and
 * reads and writes all three as one XML element. The column properties keep no state of their own.
 * Each one reads and writes the same-named member of CsvConfig, so replacing CsvConfig changes
 * what all of them return. Run defers the work into one action. That action checks the path, then
 * calls sessionShell.MapSeriesByCsvFile with the path, mode and config. It reports failures
 * through MessageUtil but lets cancellation propagate.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Mapping;
using Hi.MachiningProcs;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using static Hi.Mapping.StepTimeShotUtil;

namespace Hi.SessionCommands {
    /// <summary>
    /// 從使用者指定的 CSV 檔案以一對多的方式建立資料集與時間映射。
    /// </summary>
    [DisplayName("Map Series By CSV File")]
    [CultureText("zh-Hant", "CSV 一對多映射")]
    [CultureText("zh-Hans", "CSV 一对多映射")]
    [CultureText("vi", "Ánh xạ một-nhiều từ tệp CSV")]
    [CultureText("ja", "CSV ファイルによる一対多の対応付け")]
    [CommandCatalog(CommandCategory.Mapping, Order = 1)]
    public class MapSeriesByCsvFileCommand : ITitleCommand, ISessionCommand, IMakeXmlSource {
        public static void Reg(XFactory? factory = null) {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under XName. Only the element and base
            // directory reach the constructor.
            factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MapSeriesByCsvFileCommand(c, d));
        }
        public static string XName => RalroTra.XmlNames.MapSeriesByCsvFile;

        /// <summary>
        /// An empty path means no file has been chosen yet. Run refuses to map in that state.
        /// </summary>
        private string _relFile = "";
        /// <summary>
        /// FluteCycle is the default. It is kept whenever the XML has no mode or has an unusable
        /// one.
        /// </summary>
        private CycleSamplingMode _cycleSamplingMode = CycleSamplingMode.FluteCycle;
        private MapSeriesCsvConfig _csvConfig = new();

        public MapSeriesByCsvFileCommand(XElement src, string baseDirectory) {
            // A missing RelFile element leaves the path empty rather than failing.
            if (src.Element(RalroTra.XmlNames.RelFile) is not null) {
                RelFile = src.Element(RalroTra.XmlNames.RelFile)!.Value;
            }
            // Enum.TryParse also accepts numeric text, so a value such as "7" can parse to a
            // number with no named member. Enum.IsDefined rejects that case, and the default mode
            // is kept.
            if (src.Element(RalroTra.XmlNames.CycleSamplingMode) is not null &&
                Enum.TryParse(src.Element(RalroTra.XmlNames.CycleSamplingMode)!.Value,
                    out CycleSamplingMode mode) && Enum.IsDefined(mode)) {
                CycleSamplingMode = mode;
            }
            // The default config is always replaced here. When the config element is absent,
            // Element yields null, and that null is passed to the MapSeriesCsvConfig constructor.
            CsvConfig = new MapSeriesCsvConfig(src.Element(MapSeriesCsvConfig.XName));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            // The mode is written as its enum name. That name is the form the constructor parses
            // back. The config writes its own nested element, with the same arguments passed
            // through.
            return new XElement(XName,
                new XElement(RalroTra.XmlNames.RelFile, RelFile),
                new XElement(RalroTra.XmlNames.CycleSamplingMode, CycleSamplingMode),
                CsvConfig.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));
        }

        /// <summary>
        /// Leaves the empty path, FluteCycle and a fresh config in place.
        /// </summary>
        public MapSeriesByCsvFileCommand() { }

        // CSV 檔案（相對路徑）property
        [CommandField(Label = "CSV File",
            Path = CommandPathKind.InputFile, Extensions = [".csv"])]
        public string RelFile {
            get => _relFile;
            set => _relFile = value;
        }

        /// <summary>
        /// 週期取樣模式：於主軸週期或刀刃週期上週期取樣。
        /// </summary>
        [CommandField]
        [CultureText("zh-Hant", "週期取樣模式")]
        [CultureText("zh-Hans", "周期采样模式")]
        [CultureText("vi", "Chế độ lấy mẫu theo chu kỳ")]
        [CultureText("ja", "周期サンプリングモード")]
        [CultureText("zh-Hant", "主軸週期", Key = "Spindle Cycle")]
        [CultureText("zh-Hans", "主轴周期", Key = "Spindle Cycle")]
        [CultureText("vi", "Chu kỳ trục chính", Key = "Spindle Cycle")]
        [CultureText("ja", "主軸回転周期", Key = "Spindle Cycle")]
        [CultureText("zh-Hant", "刀刃週期", Key = "Flute Cycle")]
        [CultureText("zh-Hans", "刀刃周期", Key = "Flute Cycle")]
        [CultureText("vi", "Chu kỳ lưỡi cắt", Key = "Flute Cycle")]
        [CultureText("ja", "刃通過周期", Key = "Flute Cycle")]
        public CycleSamplingMode CycleSamplingMode {
            get => _cycleSamplingMode;
            set => _cycleSamplingMode = value;
        }

        public MapSeriesCsvConfig CsvConfig {
            get => _csvConfig;
            // A null assignment is swapped for a new config, so the forwarding tag properties
            // below never read through null.
            set => _csvConfig = value ?? new MapSeriesCsvConfig();
        }

        /// <summary>
        /// 量測時間欄位。
        /// </summary>
        [CommandField(Label = "Time Column")]
        [CultureText("zh-Hant", "時間欄位", Key = "Time Column")]
        [CultureText("zh-Hans", "时间列", Key = "Time Column")]
        [CultureText("vi", "Cột thời gian", Key = "Time Column")]
        [CultureText("ja", "時刻の列", Key = "Time Column")]
        public string TimeTag {
            // The value is stored only in CsvConfig. It reaches XML through
            // CsvConfig.MakeXmlSource, not through an element of this command.
            get => CsvConfig.TimeTag;
            set => CsvConfig.TimeTag = value;
        }

        /// <summary>
        /// Like every column property below, this forwards to CsvConfig. Unit only tags the field
        /// with newtons, as the moment fields use N·m and the acceleration fields use g.
        /// </summary>
        [CommandField(Label = "Force X Column", Unit = "N")]
        [CultureText("zh-Hant", "X 向力欄位", Key = "Force X Column")]
        [CultureText("zh-Hans", "X 向力列", Key = "Force X Column")]
        [CultureText("vi", "Cột lực X", Key = "Force X Column")]
        [CultureText("ja", "X 方向力の列", Key = "Force X Column")]
        public string FxTag {
            get => CsvConfig.FxTag;
            set => CsvConfig.FxTag = value;
        }

        [CommandField(Label = "Force Y Column", Unit = "N")]
        [CultureText("zh-Hant", "Y 向力欄位", Key = "Force Y Column")]
        [CultureText("zh-Hans", "Y 向力列", Key = "Force Y Column")]
        [CultureText("vi", "Cột lực Y", Key = "Force Y Column")]
        [CultureText("ja", "Y 方向力の列", Key = "Force Y Column")]
        public string FyTag {
            get => CsvConfig.FyTag;
            set => CsvConfig.FyTag = value;
        }

        [CommandField(Label = "Force Z Column", Unit = "N")]
        [CultureText("zh-Hant", "Z 向力欄位", Key = "Force Z Column")]
        [CultureText("zh-Hans", "Z 向力列", Key = "Force Z Column")]
        [CultureText("vi", "Cột lực Z", Key = "Force Z Column")]
        [CultureText("ja", "Z 方向力の列", Key = "Force Z Column")]
        public string FzTag {
            get => CsvConfig.FzTag;
            set => CsvConfig.FzTag = value;
        }

        [CommandField(Label = "Moment X Column", Unit = "N·m")]
        [CultureText("zh-Hant", "繞 X 軸力矩欄位", Key = "Moment X Column")]
        [CultureText("zh-Hans", "绕 X 轴力矩列", Key = "Moment X Column")]
        [CultureText("vi", "Cột mô-men X", Key = "Moment X Column")]
        [CultureText("ja", "X 軸まわりモーメントの列", Key = "Moment X Column")]
        public string MxTag {
            get => CsvConfig.MxTag;
            set => CsvConfig.MxTag = value;
        }

        [CommandField(Label = "Moment Y Column", Unit = "N·m")]
        [CultureText("zh-Hant", "繞 Y 軸力矩欄位", Key = "Moment Y Column")]
        [CultureText("zh-Hans", "绕 Y 轴力矩列", Key = "Moment Y Column")]
        [CultureText("vi", "Cột mô-men Y", Key = "Moment Y Column")]
        [CultureText("ja", "Y 軸まわりモーメントの列", Key = "Moment Y Column")]
        public string MyTag {
            get => CsvConfig.MyTag;
            set => CsvConfig.MyTag = value;
        }

        [CommandField(Label = "Moment Z Column", Unit = "N·m")]
        [CultureText("zh-Hant", "繞 Z 軸力矩欄位", Key = "Moment Z Column")]
        [CultureText("zh-Hans", "绕 Z 轴力矩列", Key = "Moment Z Column")]
        [CultureText("vi", "Cột mô-men Z", Key = "Moment Z Column")]
        [CultureText("ja", "Z 軸まわりモーメントの列", Key = "Moment Z Column")]
        public string MzTag {
            get => CsvConfig.MzTag;
            set => CsvConfig.MzTag = value;
        }

        [CommandField(Label = "Acceleration X Column", Unit = "g")]
        [CultureText("zh-Hant", "X 向加速度欄位", Key = "Acceleration X Column")]
        [CultureText("zh-Hans", "X 向加速度列", Key = "Acceleration X Column")]
        [CultureText("vi", "Cột gia tốc X", Key = "Acceleration X Column")]
        [CultureText("ja", "X 方向加速度の列", Key = "Acceleration X Column")]
        public string AxTag {
            get => CsvConfig.AxTag;
            set => CsvConfig.AxTag = value;
        }

        [CommandField(Label = "Acceleration Y Column", Unit = "g")]
        [CultureText("zh-Hant", "Y 向加速度欄位", Key = "Acceleration Y Column")]
        [CultureText("zh-Hans", "Y 向加速度列", Key = "Acceleration Y Column")]
        [CultureText("vi", "Cột gia tốc Y", Key = "Acceleration Y Column")]
        [CultureText("ja", "Y 方向加速度の列", Key = "Acceleration Y Column")]
        public string AyTag {
            get => CsvConfig.AyTag;
            set => CsvConfig.AyTag = value;
        }

        [CommandField(Label = "Acceleration Z Column", Unit = "g")]
        [CultureText("zh-Hant", "Z 向加速度欄位", Key = "Acceleration Z Column")]
        [CultureText("zh-Hans", "Z 向加速度列", Key = "Acceleration Z Column")]
        [CultureText("vi", "Cột gia tốc Z", Key = "Acceleration Z Column")]
        [CultureText("ja", "Z 方向加速度の列", Key = "Acceleration Z Column")]
        public string AzTag {
            get => CsvConfig.AzTag;
            set => CsvConfig.AzTag = value;
        }

        /// <summary>
        /// Returns one deferred action. The checks and the mapping happen only when the caller
        /// invokes it.
        /// </summary>
        public IEnumerable<Action>? Run(SessionShell sessionShell) {
            yield return () => {
                // A null, empty or whitespace-only path is reported as a system error, and no
                // mapping is attempted.
                if (string.IsNullOrWhiteSpace(RelFile)) {
                    MessageUtil.SystemError(sessionShell.ShellProgress,
                        "CSV 一對多映射指令", "指令未指定 CSV 檔案路徑。");
                    return;
                }
                try {
                    // The config object itself is passed, so any column names set through the tag
                    // properties are already inside it.
                    sessionShell.MapSeriesByCsvFile(RelFile, CycleSamplingMode, CsvConfig);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) {
                    // GetBaseException reaches the innermost cause, so an exception wrapping
                    // another one shows the inner message after the path. The full exception is
                    // also passed along.
                    MessageUtil.SystemErrorFmt(sessionShell.ShellProgress,
                        "CSV 一對多映射指令",
                        $"指定的 CSV 檔案（{RelFile}）無法映射：{ex.GetBaseException().Message}", ex);
                }
            };
        }

        /// <summary>
        /// The Chinese command name is the lookup key for the translated title. A non-blank path is
        /// appended inside full-width parentheses, and a blank path yields the bare title.
        /// </summary>
        public string GetCommandTitle(ICommandTextSource text) {
            if (!string.IsNullOrWhiteSpace(RelFile)) {
                return text["CSV 一對多映射指令"] + "（" + RelFile + "）";
            }
            return text["CSV 一對多映射指令"];
        }
    }
}
