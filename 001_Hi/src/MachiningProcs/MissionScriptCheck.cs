/*
 * Creates C# scripts whose globals type is SessionShell unless another is given, after rewriting
 * the text with ScriptRenameBridge.Apply. It checks them with the normal-script check and runs
 * them against a SessionShell, returning only the final return value. It also condenses check
 * rejections into one configuration-error message.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using Hi.Common.Messages;
using Hi.Scripting;

namespace Hi.MachiningProcs;

/// <summary>
/// ミッション用スクリプトの作成・検査・実行の定型。
/// </summary>
public static class MissionScriptCheck
{
    /// <summary>
    /// Cap on how many distinct subjects and lines a rejection report lists; past it, a different
    /// suffix is appended.
    /// </summary>
    public const int ListedSubjects = 10;

    /// <summary>
    /// 既定で <see cref="SessionShell"/> をグローバル型とするスクリプトを作成する。
    /// </summary>
    public static Script<object> CreateScript(string scriptText, ScriptOptions options, Type? globalsType = null, InteractiveAssemblyLoader? assemblyLoader = null)
        => CSharpScript.Create(ScriptRenameBridge.Apply(scriptText), options, globalsType ?? typeof(SessionShell), assemblyLoader);

    /// <summary>通常スクリプトと同じ検査を用いる。</summary>
    public static ScriptCheckResult Check(Script script, CancellationToken cancellationToken = default)
        => NormalScriptCheck.Check(script, cancellationToken);

    /// <summary>
    /// A null catchException lets exceptions thrown by the script fault the returned task.
    /// </summary>
    public static Task<object?> RunAsync(Script<object> script, SessionShell sessionShell)
        => ReturnValueAsync(script.RunAsync(sessionShell, catchException: null));

    internal static async Task<object?> ReturnValueAsync(Task<ScriptState<object>> run)
        => (await run.ConfigureAwait(false)).ReturnValue;

    public static void ReportRejections(IProgress<IMessage>? sink, string scriptTitle, ScriptCheckResult check)
    {
        // Rejections with the same subject collapse to the first, so 12 rejections across 3
        // subjects list 3 subjects and 3 lines.
        var distinct = check.Rejections.DistinctBy(c => c.Subject).ToList();
        var ellipsis = distinct.Count > ListedSubjects ? "_probable_script_procsexH4Sa7[GZU]"
            : "_probable_script_procsexH4Sa7[0G0]";
        var noun = string.Join("_probable_script_procsexH4Sa7[J0]"
            , distinct.Take(ListedSubjects).Select(c => c.Subject)) + ellipsis;
        // Line numbers use the invariant culture, so the report text does not depend on the
        // current culture.
        var spot = string.Join("_probable_script_procsexH4Sa7[J0]"
            , distinct.Take(ListedSubjects).Select(c => c.Line.ToString(CultureInfo.InvariantCulture))) + ellipsis;
        // With a null sink the lists are still built, but nothing is reported.
        if (sink != null)
            MessageUtil.ConfigurationErrorFmt(
                sink
                , "_probable_script_procsexH4Sa7[700]"
                , $"script_text_checkArklwv{scriptTitle}{noun}{spot}");
    }

    public static string Describe(ScriptRejection rejection)
        => $"(Line{rejection.Subject})";
}
