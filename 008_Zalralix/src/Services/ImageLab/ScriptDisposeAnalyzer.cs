using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Zalralix.Services.ImageLab;

/// <summary>A heuristic: a variable that holds an OpenCvSharp object but never calls Dispose() — this leaks native memory.</summary>
/// <param name="Variable">The leaked variable.</param>
/// <param name="Line">Line it was declared on (1-based).</param>
public sealed record DisposeWarning(string Variable, int Line);

/// <summary>
/// Roslyn-backed checker that looks for the classic image-processing memory leak:
/// <c>var m = new Mat(...)</c> or <c>image.Clone()</c> which is never <c>m.Dispose()</c>d.
/// OpenCvSharp is a thin wrapper over native OpenCV — a leaked <c>Mat</c> holds native memory
/// the GC never frees. A Mat that is assigned to the script's <c>Image</c> is handed on
/// and is not reported.
/// </summary>
public static class ScriptDisposeAnalyzer
{
    /// <summary>
    /// Matched by simple name only, so a qualified "new OpenCvSharp.Mat()" is not counted as a
    /// creation.
    /// </summary>
    private static readonly HashSet<string> DisposableTypeNames =
    [
        "Mat", "UMat", "VideoCapture", "Window",
    ];

    /// <summary>Known static factories / instance methods that hand back an owned, must-dispose object.</summary>
    private static readonly HashSet<string> DisposableFactoryNames =
    [
        "FromRgb24", "FromBgr24", "FromFloatGrid",
        "CreateCLAHE", "Clone",
    ];

    /// <summary>
    /// Purely syntactic: no semantic model, so names are matched as text and shadowed or reused
    /// names count as one variable.
    /// </summary>
    public static List<DisposeWarning> Analyze(string code)
    {
        List<DisposeWarning> results = [];
        // Parsed as a script so top-level statements in the user's code form a valid tree.
        SyntaxTree tree = CSharpSyntaxTree.ParseText(code, new CSharpParseOptions(LanguageVersion.Default, kind: SourceCodeKind.Script));
        SyntaxNode root = tree.GetRoot();

        foreach(VariableDeclaratorSyntax declarator in root.DescendantNodes().OfType<VariableDeclaratorSyntax>())
        {
            // Declarations without an initializer, or whose initializer is not a recognised
            // creation, are never reported.
            if(declarator.Initializer?.Value is not { } value || !CreatesDisposable(value))
                continue;

            // `using var m = ...` — the using statement disposes it at scope exit.
            if(declarator.Parent?.Parent is LocalDeclarationStatementSyntax { UsingKeyword.RawKind: not 0 }
               or UsingStatementSyntax)
                continue;

            string name = declarator.Identifier.Text;
            // Any Dispose call or Image assignment anywhere in the script counts, even before the
            // declaration or in an unrelated scope with the same name.
            if(IsDisposedOrHandedOver(root, name))
                continue;

            // Roslyn lines are zero-based; one is added so the warning is 1-based, as
            // DisposeWarning states.
            int line = tree.GetLineSpan(declarator.Span).StartLinePosition.Line + 1;
            results.Add(new DisposeWarning(name, line));
        }

        return results;
    }

    private static bool CreatesDisposable(ExpressionSyntax expression)
    {
        return expression switch
        {
            // new Mat(rows, cols, type)
            ObjectCreationExpressionSyntax creation =>
                creation.Type is IdentifierNameSyntax name && DisposableTypeNames.Contains(name.Identifier.Text),
            // Mat.FromRgb24(...) / image.Clone() / Cv2.CreateCLAHE(...)
            InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax member } =>
                DisposableFactoryNames.Contains(member.Name.Identifier.Text),
            _ => false,
        };
    }

    /// <summary>The variable is later Dispose()d, or handed on by assigning it to the script's Image.</summary>
    private static bool IsDisposedOrHandedOver(SyntaxNode root, string variableName)
    {
        foreach(SyntaxNode node in root.DescendantNodes())
        {
            // m.Dispose()
            if(node is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax receiver, Name: { Identifier.Text: "Dispose" } } }
               && receiver.Identifier.Text == variableName)
                return true;

            // Image = m;
            if(node is AssignmentExpressionSyntax { Left: IdentifierNameSyntax left, Right: IdentifierNameSyntax right }
               && left.Identifier.Text == "Image"
               && right.Identifier.Text == variableName)
                return true;
        }
        return false;
    }
}
