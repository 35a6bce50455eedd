using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting;

namespace Hi.Scripting;

/// <summary>
/// The check of <see cref="ScriptAccess.Normal"/>: a script may not reach files, the network,
/// processes, reflection, native code or the runtime itself.
/// </summary>
public static class NormalScriptCheck
{
    /// <summary>
    /// A namespace here also denies every namespace below it, matched on a dot boundary.
    /// </summary>
    private static readonly string[] DeniedNamespaces =
    [
        "System.IO", "System.Net", "System.Reflection", "System.Runtime", "System.Diagnostics",
        "System.Security", "Microsoft.Win32", "Microsoft.CodeAnalysis",
    ];

    private static readonly string[] DeniedTypes =
    [
        "System.Environment", "System.AppDomain", "System.Activator", "System.Type", "System.GC",
        "System.Console", "System.Threading.Thread", "System.Threading.ThreadPool",
    ];

    /// <summary>Checks a whole script.</summary>
    public static ScriptCheckResult Check(Script script, CancellationToken cancellationToken = default)
    {
        var compilation = script.GetCompilation();
        var rejections = new List<ScriptRejection>();
        foreach (var tree in compilation.SyntaxTrees)
            rejections.AddRange(Check(compilation.GetSemanticModel(tree), tree.GetRoot(cancellationToken), cancellationToken));
        return new ScriptCheckResult(rejections);
    }

    /// <summary>Checks the symbols that <paramref name="node"/> and its descendants use.</summary>
    public static IEnumerable<ScriptRejection> Check(SemanticModel model, SyntaxNode node, CancellationToken cancellationToken)
    {
        foreach (var descendant in node.DescendantNodesAndSelf())
        {
            // Checked per node, so a long script stops promptly once cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            var symbol = model.GetSymbolInfo(descendant, cancellationToken).Symbol;
            if (symbol == null || !IsDenied(symbol))
                continue;
            var position = descendant.GetLocation().GetLineSpan().StartLinePosition;
            // Roslyn positions are 0-based; adding one gives the 1-based line and column that
            // ScriptRejection uses.
            yield return new ScriptRejection(symbol.ToDisplayString(), position.Line + 1, position.Character + 1);
        }
    }

    private static bool IsDenied(ISymbol symbol)
    {
        // A type symbol is judged as itself, a member by its containing type; a symbol with
        // neither passes.
        var type = symbol as ITypeSymbol ?? symbol.ContainingType;
        // GetType is denied on every type, since it hands back a System.Type.
        if (symbol is IMethodSymbol { Name: "GetType" })
            return true;
        if (type == null)
            return false;
        // OriginalDefinition makes a constructed generic type compare by its definition's name.
        var typeName = type.OriginalDefinition.ToDisplayString();
        if (DeniedTypes.Contains(typeName))
            return true;
        var ns = type.ContainingNamespace?.ToDisplayString() ?? "";
        // Example: "System.IO.Compression" is denied through "System.IO", while "System.IOX" is
        // not.
        return DeniedNamespaces.Any(denied => ns == denied || ns.StartsWith(denied + ".", StringComparison.Ordinal));
    }
}
