/*
 * A session command that starts or stops recording NC play results. Its settings come from an XML
 * element or from defaults, and MakeXmlSource writes them back. Reg lets the factory build the
 * command from configuration under XName. Run hands the session shell one deferred action, which
 * calls BeginNcResultRecording with the directory template, or EndNcResultRecording when Action is
 * EndRecording. Errors other than cancellation are reported through the shell's progress instead
 * of escaping the action, and GetCommandTitle builds a localized title from the action and, when
 * starting, the template.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands;

/// <summary>対話コマンド　記録開始／終了</summary>
[DisplayName("Record Play Result")]
[CultureText("zh-Hant", "記錄播放結果")]
[CultureText("zh-Hans", "记录播放结果")]
[CultureText("vi", "Ghi kết quả chạy")]
[CultureText("ja", "実行結果の記録")]
[CultureText("zh-Hant", "結果", Key = "Result")]
[CultureText("zh-Hans", "结果", Key = "Result")]
[CultureText("vi", "Kết quả", Key = "Result")]
[CultureText("ja", "結果", Key = "Result")]
[CommandCatalog(CommandCategory.Output, Order = 3, Aliases = ["Result"])]
public class RecordNcResultCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    ///----------------------------------------------------------------

    #region ----

    /// <summary>生成</summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // Of the generator's five arguments, only the XML element and the base directory reach the
        // constructor.
        factory.Generators
            .TryAdd(XName, (c, d, e, f, g) => new RecordNcResultCommand(c, d));
    }

    /// <summary>設定ファイルのXML要素名</summary>
    public static string XName => RecordNcResultCommandResources.XName;

    #endregion

    ///----------------------------------------------------------------

    #region XML

    /// <summary>コンストラクタ　XMLより</summary>
    /// <param name="src">XMLコマンド指示</param>
    /// <param name="baseDirectory">プロジェクトファイルのディレクトリ</param>
    public RecordNcResultCommand(
        XElement src,
        string baseDirectory)
    {
        // Action keeps its default if the element is absent or its text is not an enum name or
        // number. A number that parses but names no member, such as "7" when no member has that
        // value, passes TryParse but fails IsDefined, so it also leaves the default.
        var b = src.Element(XList.Action);
        if (b != null
            && Enum.TryParse(b.Value, out RecordNcResultActionEnum c)
            && Enum.IsDefined(c))
        {
            this.Action = c;
        }

        // A missing element keeps the default template, while an empty element sets the template
        // to an empty string.
        var r = src.Element(XList.RelDirectoryTemplate);
        if (r != null)
        {
            this.RelDirectoryTemplate = r.Value;
        }
    }

    /// <summary>パラメータ値よりXMLのソースを作成</summary>
    /// <param name="baseDirectory">プロジェクトファイルのディレクトリ</param>
    /// <param name="relFile">プロジェクトファイルのディレクトリからの相対パス</param>
    /// <param name="exhibitionOnly">プロジェクト例用省略指定</param>
    /// <returns>XML要素</returns>
    public XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly)
    {
        // Both elements are always written, with Action as its text form, so the XML constructor
        // reads back the same two values.
        return new XElement(
            XName,
            new XElement(XList.Action, this.Action),
            new XElement(XList.RelDirectoryTemplate, this.RelDirectoryTemplate));
    }

    #endregion

    /// <summary>コンストラクタ）規定値</summary>
    public RecordNcResultCommand()
    {
    }

    ///----------------------------------------------------------------

    #region パラメータ・振る舞い

    /// <summary>動作</summary>
    [CommandField(Label = "Action")]
    [CultureText("zh-Hant", "動作", Key = "Action")]
    [CultureText("zh-Hans", "动作", Key = "Action")]
    [CultureText("vi", "Thao tác", Key = "Action")]
    [CultureText("ja", "動作", Key = "Action")]
    public RecordNcResultActionEnum Action { get; set; }

    /// <summary>保存結果の入力フォルダ生成規則</summary>
    [CommandField(
        Label = "Save Results To",
        Path = CommandPathKind.OutputFolder,
        Tokens = ["[NcName]", "[timestamp]"])]
    [CultureText("zh-Hant", "結果存到", Key = "Save Results To")]
    [CultureText("zh-Hans", "结果存到", Key = "Save Results To")]
    [CultureText("vi", "Lưu kết quả vào", Key = "Save Results To")]
    [CultureText("ja", "結果の保存先", Key = "Save Results To")]
    public string RelDirectoryTemplate { get; set; } = RecordNcResultCommandResources.DefaultRelDirectoryTemplate;

    /// <summary>動作内容</summary>
    /// <param name="sessionShell">対話型セッション処理</param>
    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        // Exactly one action is yielded, and nothing reaches the shell until the caller invokes
        // it.
        yield return new Action(() =>
        {
            try
            {
                // Only EndRecording ends a recording; every other value, including the enum
                // default, begins one with the current template.
                if (this.Action == RecordNcResultActionEnum.EndRecording)
                {
                    sessionShell.EndNcResultRecording();
                }
                else
                {
                    sessionShell.BeginNcResultRecording(
                        this.RelDirectoryTemplate);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException propagate; other failures become a
                // system error whose text pairs the action name with the innermost exception's
                // message.
                MessageUtil.SystemErrorFmt(
                    sessionShell.ShellProgress,
                    RecordNcResultCommandResources.ErrorSubject,
                    $@"{this.Action}: {ex.GetBaseException().Message}",
                    ex);
            }
        });
    }

    /// <summary>コマンドの表題文字列</summary>
    /// <param name="text">コマンド表題文面</param>
    /// <returns>表題文字列</returns>
    public string GetCommandTitle(ICommandTextSource text)
    {
        // The action's PascalCase name is spaced into words and used as the key for its localized
        // text.
        var act = text[NameUtil.SpacePascalWords(this.Action.ToString())];
        // The template is appended only when starting with a non-blank template; ending, or a
        // blank template, shows the action text alone.
        var res = this.Action == RecordNcResultActionEnum.EndRecording || string.IsNullOrWhiteSpace(this.RelDirectoryTemplate) ?
            act : $"{act}{RecordNcResultCommandResources.TitleSep}{this.RelDirectoryTemplate}";
        // The result is wrapped as localized label, field separator, action part and closing text.
        return $"{text[RecordNcResultCommandResources.TitleLabel]}{RecordNcResultCommandResources.TitleFieldSep}{res}{RecordNcResultCommandResources.TitleClose}";
    }

    #endregion
}
