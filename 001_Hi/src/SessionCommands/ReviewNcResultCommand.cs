/*
 * A session command that opens a saved NC play result for review or closes the open review. Its
 * settings are read from and written to an XML element. Reg lets the factory build it under XName.
 * Run returns one deferred action that calls OpenNcResultReview with the relative result folder,
 * or CloseNcResultReview when Action is CloseReview. A blank folder appears in the title as the
 * localized latest-result text, and failures other than cancellation are reported through the
 * shell's progress instead of being thrown.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands;

/// <summary>対話コマンド　結果回顧</summary>
[DisplayName("Review Play Result")]
[CultureText("zh-Hant", "回顧播放結果")]
[CultureText("zh-Hans", "回顾播放结果")]
[CultureText("vi", "Xem lại kết quả chạy")]
[CultureText("ja", "実行結果の確認")]
[CultureText("zh-Hant", "回顧", Key = "Review")]
[CultureText("zh-Hans", "回顾", Key = "Review")]
[CultureText("vi", "Xem lại", Key = "Review")]
[CultureText("ja", "確認", Key = "Review")]
[CultureText("zh-Hant", "最新結果", Key = "Latest Result")]
[CultureText("zh-Hans", "最新结果", Key = "Latest Result")]
[CultureText("vi", "Kết quả mới nhất", Key = "Latest Result")]
[CultureText("ja", "最新の結果", Key = "Latest Result")]
[CommandCatalog(CommandCategory.Output, Order = 4, Aliases = ["Review"])]
public class ReviewNcResultCommand : ITitleCommand, ISessionCommand, IMakeXmlSource
{
    ///----------------------------------------------------------------

    #region ----

    /// <summary>生成</summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // Only the XML element and the base directory from the generator's five arguments are
        // passed to the constructor.
        factory.Generators
            .TryAdd(XName, (c, d, e, f, g) => new ReviewNcResultCommand(c, d));
    }

    /// <summary>設定ファイルのXML要素名</summary>
    public static string XName => ReviewNcResultCommandResources.XName;

    #endregion

    ///----------------------------------------------------------------

    #region XML

    /// <summary>コンストラクタ　XMLより</summary>
    /// <param name="src">XMLコマンド指示</param>
    /// <param name="baseDirectory">プロジェクトファイルのディレクトリ</param>
    public ReviewNcResultCommand(
        XElement src,
        string baseDirectory)
    {
        // An absent element, unparseable text, or a number that parses but matches no defined
        // member all leave Action at its default.
        var b = src.Element(XList.Action);
        if (b != null
            && Enum.TryParse(b.Value, out ReviewNcResultActionEnum c)
            && Enum.IsDefined(c))
        {
            this.Action = c;
        }

        // A missing element keeps the default folder; an empty element stores an empty string,
        // which the title later shows as the latest result.
        var r = src.Element(XList.RelResultDirectory);
        if (r != null)
        {
            this.RelResultDirectory = r.Value;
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
        // Both elements are always written, so reading this element back through the XML
        // constructor restores the same Action and folder.
        return new XElement(
            XName,
            new XElement(XList.Action, this.Action),
            new XElement(XList.RelResultDirectory, this.RelResultDirectory));
    }

    #endregion

    /// <summary>コンストラクタ）規定値</summary>
    public ReviewNcResultCommand()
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
    public ReviewNcResultActionEnum Action { get; set; }

    /// <summary>回顧する結果フォルダ</summary>
    [CommandField(
        Label = "Result To Review",
        Path = CommandPathKind.InputFolder,
        EmptyLabel = "Latest Result")]
    [CultureText("zh-Hant", "要回顧的結果", Key = "Result To Review")]
    [CultureText("zh-Hans", "要回顾的结果", Key = "Result To Review")]
    [CultureText("vi", "Kết quả cần xem lại", Key = "Result To Review")]
    [CultureText("ja", "確認する結果", Key = "Result To Review")]
    public string RelResultDirectory { get; set; } = ReviewNcResultCommandResources.DefaultRelResultDirectory;

    /// <summary>動作内容</summary>
    /// <param name="sessionShell">対話型セッション処理</param>
    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        // Run yields a single action, and the shell is only touched once the caller invokes that
        // action.
        yield return new Action(() =>
        {
            try
            {
                // Only CloseReview closes; any other value, including the enum default, opens a
                // review.
                if (this.Action == ReviewNcResultActionEnum.CloseReview)
                {
                    sessionShell.CloseNcResultReview();
                }
                else
                {
                    // The folder is passed exactly as stored, blank or not.
                    sessionShell.OpenNcResultReview(this.RelResultDirectory);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation escapes the filter and propagates; other errors are logged with the
                // action name and the innermost exception's message.
                MessageUtil.SystemErrorFmt(
                    sessionShell.ShellProgress,
                    ReviewNcResultCommandResources.ErrorSubject,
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
        // The spaced form of the action's enum name is the lookup key for its localized text.
        var act = text[NameUtil.SpacePascalWords(this.Action.ToString())];
        // For CloseReview the part is the action text alone. Opening with a blank folder gives
        // action text, separator, then localized "Latest Result"; opening with folder "run1" gives
        // action text, separator, "run1".
        var res = this.Action == ReviewNcResultActionEnum.CloseReview ?
            act : $"{act}{ReviewNcResultCommandResources.TitleSep}{(string.IsNullOrWhiteSpace(this.RelResultDirectory) ? text[ReviewNcResultCommandResources.LatestResultText] : this.RelResultDirectory)}";
        // The title is the localized label, the field separator, the action part, then the closing
        // text.
        return $"{text[ReviewNcResultCommandResources.TitleLabel]}{ReviewNcResultCommandResources.TitleFieldSep}{res}{ReviewNcResultCommandResources.TitleClose}";
    }

    #endregion
}
