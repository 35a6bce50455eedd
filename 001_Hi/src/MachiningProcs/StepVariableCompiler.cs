/*
 * Checks and compiles formula bodies into delegates of the form MachiningStep to nullable double,
 * using Roslyn C# scripting. Each body is a C# expression or a braced block. Compile passes each
 * distinct body through four stages: a cache for the options object, a syntax shape check, an
 * extra semantic check under Normal access, and a batched compile. The batched compile wraps every
 * pending body into one script that returns an array of delegates. When that batch fails, bodies
 * that the errors point to are dropped and the rest are retried; if no error can be tied to a
 * body, each body is compiled alone. Check runs the same stages on one body without running
 * anything and never writes to the cache.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Hi.MachiningSteps;
using Hi.Scripting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;

namespace Hi.MachiningProcs;

/// <summary>
/// Checks and compiles Step-Variable formula bodies into step functions.
/// </summary>
public static class StepVariableCompiler
{
	public const string FormulaShapeErrorId = "StepVariable";
	public const string CompilerCannotRunErrorId = "StepVariableCompiler";
	public const string NotAllowedErrorId = "StepVariableNotAllowed";
	public const string OffErrorId = "StepVariableOff";
	private const string BodyPathPrefix = "step-variable-";
	private const string ArrayOpen = "new System.Func<Hi.MachiningSteps.MachiningStep, double?>[]\n{\n";
	private const string LambdaOpen = "((Hi.MachiningSteps.MachiningStep step) =>\n";
	private const string LambdaClose = "),\n";
	private const string ArrayClose = "}";
	public const string SourceBeforeFormula = "new System.Func<Hi.MachiningSteps.MachiningStep, double?>[]\n{\n((Hi.MachiningSteps.MachiningStep step) =>\n";
	public const string SourceAfterFormula = "\n),\n}";

	private static readonly CSharpParseOptions ParseOptions =
		CSharpParseOptions.Default.WithKind(SourceCodeKind.Script);
	/// <summary>
	/// Keyed weakly on the ScriptOptions instance, so a cache disappears once its options object is
	/// collected. Inner keys are body text compared ordinally. Full and Normal results are kept
	/// apart so that a body compiled without the Normal check is never served to a Normal caller.
	/// </summary>
	private static readonly ConditionalWeakTable<ScriptOptions, ConcurrentDictionary<string, Result>> FullCache = new();
	private static readonly ConditionalWeakTable<ScriptOptions, ConcurrentDictionary<string, Result>> NormalCache = new();
	/// <summary>
	/// One shared error instance, returned by both Compile and Check for every body when access is
	/// Off.
	/// </summary>
	private static readonly Error OffError = new(0, 0, ala.atx.Pv(), ala.atx.PW());
	/// <summary>
	/// Shared loader, passed only to the scripts built for checking (Check and CheckNormalScript),
	/// not to the scripts TryCompile runs.
	/// </summary>
	private static readonly InteractiveAssemblyLoader Loader = new(null);

	private static ConditionalWeakTable<ScriptOptions, ConcurrentDictionary<string, Result>> CacheFor(ScriptAccess access)
	{
		if (access != ScriptAccess.Normal)
			return FullCache;
		return NormalCache;
	}

	public static IReadOnlyList<Result> Compile(IReadOnlyList<string> bodies, ScriptOptions options)
		=> Compile(bodies, options, ScriptingPolicy.Current.StepFormula);

	public static IReadOnlyList<Result> Compile(IReadOnlyList<string> bodies, ScriptOptions options, ScriptAccess access)
	{
		// Rejects integers cast to ScriptAccess that name no member, before any other work.
		if (!Enum.IsDefined(access))
			throw new ArgumentOutOfRangeException(ala.atx.Pn(), access, null);
		if (bodies.Count == 0)
			return Array.Empty<Result>();
		// Off skips shape checks and compiling, and nothing is cached.
		if (access == ScriptAccess.Off)
			return bodies.Select(body => new Result(body ?? ala.atx.Cb(), null, [OffError])).ToList();
		options ??= ScriptOptions.Default;

		ConcurrentDictionary<string, Result> cache = CacheFor(access).GetValue(
			options, _ => new ConcurrentDictionary<string, Result>(StringComparer.Ordinal));
		// A null body becomes the same fallback string Check uses, so caching and duplicate
		// matching treat it like any other text.
		List<string> normalized = bodies.Select(body => body ?? ala.atx.Cb()).ToList();
		var results = new Result[normalized.Count];
		var pending = new List<int>();
		for (int i = 0; i < normalized.Count; i++)
		{
			if (cache.TryGetValue(normalized[i], out Result? cached))
			{
				results[i] = cached;
			}
			else
			{
				// A shape result depends only on the text, so it is cached right away.
				IReadOnlyList<Error> shapeErrors = CheckShape(normalized[i]);
				if (shapeErrors != null && shapeErrors.Count > 0)
					results[i] = cache[normalized[i]] = new Result(normalized[i], null, shapeErrors);
				else
					pending.Add(i);
			}
		}

		if (access == ScriptAccess.Normal)
		{
			var allowed = new List<int>();
			foreach (int index in pending)
			{
				// The slot may already be filled when an earlier duplicate of this text was
				// rejected and its result was copied forward.
				if (results[index] != null)
					continue;
				IReadOnlyList<Error> errors;
				bool cacheable = true;
				try
				{
					errors = CheckNormalScript(normalized[index], options);
				}
				catch (Exception ex)
				{
					errors = [new Error(0, 0, ala.atx.PO(), ala.atx.Po() + ex.Message)];
					// A thrown check is not cached, so a later call can try that body again.
					cacheable = false;
				}
				if (errors.Count == 0)
				{
					allowed.Add(index);
				}
				else
				{
					var result = new Result(normalized[index], null, errors);
					if (cacheable)
						cache[normalized[index]] = result;
					// Copies the rejection to every later unfilled duplicate; earlier indices were
					// handled before this one.
					for (int j = index; j < normalized.Count; j++)
					{
						if (results[j] == null && normalized[j] == normalized[index])
							results[j] = result;
					}
				}
			}
			pending = allowed;
		}

		// Keeps the first index of each distinct text so each text compiles once. Example: bodies
		// "a","b","a" with pending 0,1,2 become pending 0,1.
		pending = pending.GroupBy(index => normalized[index]).Select(group => group.First()).ToList();
		var compiled = new Dictionary<string, Result>(StringComparer.Ordinal);
		try
		{
			CompileBatch(normalized, pending, options, compiled);
		}
		catch (Exception ex)
		{
			// Bodies already in compiled keep those results and are still cached below; the rest
			// get this uncached error.
			var error = new Error(0, 0, ala.atx.PO(), ala.atx.Po() + ex.Message);
			for (int i = 0; i < normalized.Count; i++)
			{
				if (results[i] == null && !compiled.ContainsKey(normalized[i]))
					results[i] = new Result(normalized[i], null, [error]);
			}
		}
		foreach (var (body, result) in compiled)
			cache[body] = result;
		// Duplicates left null are filled by text from compiled, which holds an entry for every
		// text that reached CompileBatch.
		for (int i = 0; i < normalized.Count; i++)
			results[i] ??= compiled[normalized[i]];
		return results;
	}

	public static IReadOnlyList<Error> Check(string body, ScriptOptions options)
		=> Check(body, options, ScriptingPolicy.Current.StepFormula);

	public static IReadOnlyList<Error> Check(string body, ScriptOptions options, ScriptAccess access)
	{
		if (!Enum.IsDefined(access))
			throw new ArgumentOutOfRangeException(ala.atx.Pn(), access, null);
		if (access == ScriptAccess.Off)
			return [OffError];
		options ??= ScriptOptions.Default;

		string normalized = body ?? ala.atx.Cb();
		// Reads the cache without creating it, so Check leaves no entry behind.
		if (CacheFor(access).TryGetValue(options, out ConcurrentDictionary<string, Result>? cache)
			&& cache.TryGetValue(normalized, out Result? cached))
			return cached.Errors;
		IReadOnlyList<Error> shapeErrors = CheckShape(normalized);
		if (shapeErrors != null && shapeErrors.Count > 0)
			return shapeErrors;
		if (access == ScriptAccess.Normal)
		{
			IReadOnlyList<Error> normalErrors = CheckNormalScript(normalized, options);
			if (normalErrors != null && normalErrors.Count > 0)
				return normalErrors;
		}
		// Emit diagnostics are only collected when parsing found no error. With bodyCount 1, a
		// positioned error maps to the single body.
		Compilation compilation = CreateScript([normalized], options, Loader).GetCompilation();
		var parseDiagnostics = compilation.GetParseDiagnostics();
		var diagnostics = parseDiagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)
			? parseDiagnostics
			: compilation.Emit(Stream.Null).Diagnostics;
		return ToIndexedErrors(diagnostics, 1).Select(item => item.Item2).ToList();
	}

	private static void CompileBatch(
		IReadOnlyList<string> bodies,
		List<int> pending,
		ScriptOptions options,
		Dictionary<string, Result> compiled)
	{
		// Each round compiles all remaining bodies together; a success fills every one of them and
		// ends the loop.
		while (pending.Count > 0)
		{
			Func<MachiningStep, double?>[]? functions = TryCompile(
				pending.Select(index => bodies[index]).ToList(), options, out var errors);
			if (functions != null)
			{
				for (int i = 0; i < pending.Count; i++)
					compiled[bodies[pending[i]]] = new Result(bodies[pending[i]], functions[i], Array.Empty<Error>());
				return;
			}
			// With one body left, every error belongs to it, whether or not it carried a position.
			if (pending.Count == 1)
			{
				compiled[bodies[pending[0]]] = new Result(
					bodies[pending[0]], null, errors.Select(item => item.Item2).ToList());
				return;
			}
			// Keys are positions in the pending list, not indices into bodies, because TryCompile
			// numbered the bodies in pending order.
			Dictionary<int, IReadOnlyList<Error>> errorsByPosition = errors
				.Where(item => item.Item1 >= 0)
				.GroupBy(item => item.Item1)
				.ToDictionary(
					group => group.Key,
					group => (IReadOnlyList<Error>)group.Select(item => item.Item2).ToList());
			// No error could be tied to a body, so each body is compiled alone to get its own
			// result.
			if (errorsByPosition.Count == 0)
			{
				foreach (int index in pending)
				{
					Func<MachiningStep, double?>[]? single = TryCompile([bodies[index]], options, out var singleErrors);
					compiled[bodies[index]] = new Result(
						bodies[index],
						single != null ? single[0] : null,
						single != null
							? new List<Error>()
							: singleErrors.Select(item => item.Item2).ToList());
				}
				break;
			}
			foreach (var (position, positionErrors) in errorsByPosition)
				compiled[bodies[pending[position]]] = new Result(bodies[pending[position]], null, positionErrors);
			// Example: pending 3,5,8 with errors only at position 1 stores a failure for body 5,
			// and the next round compiles 3 and 8.
			pending = pending.Where((_, position) => !errorsByPosition.ContainsKey(position)).ToList();
		}
	}

	private static IReadOnlyList<Error> CheckNormalScript(string body, ScriptOptions options)
	{
		// Compile errors are returned first, because the semantic check below needs a compilation
		// without errors.
		Compilation compilation = CreateScript([body], options, Loader).GetCompilation();
		List<(int, Error)> errors = ToIndexedErrors(compilation.GetDiagnostics(), 1);
		if (errors.Count > 0)
			return errors.Select(item => item.Item2).ToList();
		SyntaxTree tree = compilation.SyntaxTrees.Single();
		// The first parenthesized lambda in the generated tree is taken as the wrapper around the
		// body, and only its body is inspected.
		ParenthesizedLambdaExpressionSyntax lambda = tree.GetRoot().DescendantNodes()
			.OfType<ParenthesizedLambdaExpressionSyntax>().First();
		return NormalScriptCheck.Check(compilation.GetSemanticModel(tree), lambda.Body, default)
			.Select(rejection => new Error(
				rejection.Line,
				rejection.Column,
				ala.atx.xC(),
				ala.atx.MS() + rejection.Subject + ala.atx.xc())
			{
				Subject = rejection.Subject,
			})
			.ToList();
	}

	private static IReadOnlyList<Error> CheckShape(string body)
	{
		// Blank text, characters not allowed in XML and preprocessor directives are each rejected
		// before any real parse.
		if (string.IsNullOrWhiteSpace(body))
			return [new Error(0, 0, ala.atx.Pl(), ala.atx.PP())];
		try
		{
			XmlConvert.VerifyXmlChars(body);
		}
		catch (XmlException)
		{
			return [new Error(0, 0, ala.atx.Pl(), ala.atx.Pp())];
		}
		if (CSharpSyntaxTree.ParseText(body, ParseOptions, ala.atx.Cb()).GetRoot().ContainsDirectives)
			return [new Error(0, 0, ala.atx.Pl(), ala.atx.PQ())];

		// The first token decides the form: a leading brace is parsed as a statement, and anything
		// else as an expression. Consuming the full text makes any trailing text a diagnostic.
		bool isBlock = SyntaxFactory.ParseToken(body).IsKind(SyntaxKind.OpenBraceToken);
		CSharpSyntaxNode node = isBlock
			? SyntaxFactory.ParseStatement(body, 0, ParseOptions, true)
			: SyntaxFactory.ParseExpression(body, 0, ParseOptions, true);
		List<Error> errors = node.GetDiagnostics()
			.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
			.Select(diagnostic => ToError(diagnostic, diagnostic.Location.GetLineSpan(), true))
			.ToList();
		// A body that starts with a brace but does not parse as exactly one block is rejected.
		if (errors.Count == 0 & isBlock && node is not BlockSyntax)
			errors.Add(new Error(0, 0, ala.atx.Pl(), ala.atx.Pq()));
		// Failed expression-form bodies get one extra general error after their parse errors.
		if (errors.Count > 0 && !isBlock)
			errors.Add(new Error(0, 0, ala.atx.Pl(), ala.atx.PR()));
		return errors;
	}

	private static Func<MachiningStep, double?>[]? TryCompile(
		IReadOnlyList<string> bodies,
		ScriptOptions options,
		out IReadOnlyList<(int, Error)> errors)
	{
		Script<Func<MachiningStep, double?>[]> script = CreateScript(bodies, options);
		// The script runs only when compiling found no error. The delegate array holds one entry
		// per body, in the same order.
		errors = ToIndexedErrors(script.Compile(), bodies.Count);
		if (errors.Count > 0)
			return null;
		return script.RunAsync().GetAwaiter().GetResult().ReturnValue;
	}

	private static Script<Func<MachiningStep, double?>[]> CreateScript(
		IReadOnlyList<string> bodies,
		ScriptOptions options,
		InteractiveAssemblyLoader? loader = null)
		=> CSharpScript.Create<Func<MachiningStep, double?>[]>(
			ScriptRenameBridge.Apply(BuildSource(bodies)), options, null, loader);

	private static List<(int, Error)> ToIndexedErrors(IEnumerable<Diagnostic> diagnostics, int bodyCount)
		=> diagnostics
			.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
			.Select(diagnostic =>
			{
				// The path of the mapped span is matched by BodyIndex against the same prefix that
				// BuildSource writes before each body number.
				FileLinePositionSpan span = diagnostic.Location.GetMappedLineSpan();
				int index = BodyIndex(span.Path, bodyCount);
				return (index, ToError(diagnostic, span, index >= 0));
			})
			.ToList();

	private static int BodyIndex(string path, int bodyCount)
	{
		// NumberStyles.None rejects signs and spaces. Example: with bodyCount 3, the prefix
		// followed by "2" gives 2, while the prefix followed by "3" gives -1.
		if (path == null
			|| !path.StartsWith(ala.atx.Pr(), StringComparison.Ordinal)
			|| !int.TryParse(path.AsSpan(ala.atx.Pr().Length), NumberStyles.None, CultureInfo.InvariantCulture, out int index)
			|| index >= bodyCount)
			return -1;
		return index;
	}

	private static string BuildSource(IReadOnlyList<string> bodies)
	{
		var source = new StringBuilder(ala.atx.PS());
		for (int i = 0; i < bodies.Count; i++)
		{
			source.Append(ala.atx.Ps());
			// Each body is tagged with the prefix and its index, which is how ToIndexedErrors
			// later traces an error back to its body.
			source.Append(ala.atx.PT()).Append(ala.atx.Pr()).Append(i.ToString(CultureInfo.InvariantCulture)).Append(ala.atx.Pt());
			// The newline keeps a trailing line comment in the body from swallowing the closing
			// text appended after it.
			source.Append(bodies[i]).Append('\n');
			source.Append(ala.atx.PU());
			source.Append(ala.atx.Pu());
		}
		source.Append(ala.atx.PV());
		return source.ToString();
	}

	private static Error ToError(Diagnostic diagnostic, FileLinePositionSpan span, bool hasPosition)
	{
		string message = diagnostic.GetMessage(CultureInfo.InvariantCulture);
		if (!hasPosition || !span.IsValid || !diagnostic.Location.IsInSource)
			return new Error(0, 0, diagnostic.Id, message);
		return new Error(
			span.StartLinePosition.Line + 1,
			span.StartLinePosition.Character + 1,
			diagnostic.Id,
			message);
	}

	public sealed record Error(int Line, int Column, string Id, string Message)
	{
		public string? Subject { get; init; }

		/// <summary>True for a rejection of the Normal check: the formula reaches something unsafe.</summary>
		public bool IsUnsafe => Subject != null;

		/// <summary>True when a resource limit was exceeded; the compiler sets no limits.</summary>
		public bool IsResourceExceeded => false;

		public override string ToString()
		{
			if (Line <= 0)
				return Id + ala.atx.Ff() + Message;
			return $"{ala.atx.Xx()}{Line}{ala.atx.XY()}{Column}{ala.atx.Ff()}{Id}{ala.atx.Ff()}{Message}";
		}
	}

	/// <summary>
	/// Every Result built here has either a non-null Func and no errors, or a null Func and at
	/// least one error.
	/// </summary>
	public sealed record Result(
		string Body,
		Func<MachiningStep, double?>? Func,
		IReadOnlyList<Error> Errors);
}
