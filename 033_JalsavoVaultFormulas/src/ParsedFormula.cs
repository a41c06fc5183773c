namespace Jalsavo.Vault.Formulas;

using Scriban;
using Scriban.Parsing;
using Scriban.Syntax;

/// <summary>
/// Compiled Scriban template plus the set of global variables it references
/// (excluding object-method invocations like <c>slot.has_field(...)</c>).
/// </summary>
public sealed class ParsedFormula
{
    public required string Source { get; init; }

    /// <summary>Null when the source failed to parse; see <see cref="Error"/>.</summary>
    public Scriban.Template? Template { get; init; }

    public FormulaParseError? Error { get; init; }

    public required IReadOnlySet<string> ReferencedGlobals { get; init; }

    /// <summary>
    /// Property names accessed via <c>ref.&lt;name&gt;</c> anywhere in the template,
    /// e.g. <c>["GammaAngle", "RA2000"]</c> for <c>{{ ref.GammaAngle | ... }}</c>.
    /// </summary>
    public required IReadOnlySet<string> ReferencedRefMembers { get; init; }

    /// <summary>
    /// DB stat names accessed via <c>stats.&lt;name&gt;</c> anywhere in the template,
    /// e.g. <c>["rpi"]</c> for <c>{{ stats.rpi | math.round 0 }}</c>.
    /// </summary>
    public required IReadOnlySet<string> ReferencedStatsMembers { get; init; }

    public static ParsedFormula Parse(string source)
    {
        // ScriptOnly treats the whole source as code, so formulas are written without {{ }}
        // delimiters.
        var template = Template.Parse(source, lexerOptions:
            new LexerOptions { Mode = ScriptMode.ScriptOnly });
        if (template.HasErrors)
        {
            var first = template.Messages.FirstOrDefault(m => m.Type == ParserMessageType.Error);
            // Scriban spans are zero-based, so an error at the very first character is reported as
            // line 1, column 1. The fallback covers HasErrors with no Error-type message.
            var error = first is null
                ? new FormulaParseError("Invalid formula", 1, 1)
                : new FormulaParseError(first.Message, first.Span.Start.Line + 1, first.Span.Start.Column + 1);
            // Empty sets rather than null let callers read the reference lists without checking
            // Error first.
            return new ParsedFormula
            {
                Source = source,
                Error = error,
                ReferencedGlobals = new HashSet<string>(),
                ReferencedRefMembers = new HashSet<string>(),
                ReferencedStatsMembers = new HashSet<string>(),
            };
        }

        var collector = new VariableCollector();
        collector.Visit(template.Page);
        return new ParsedFormula
        {
            Source = source,
            Template = template,
            ReferencedGlobals = collector.Globals,
            ReferencedRefMembers = collector.RefMembers,
            ReferencedStatsMembers = collector.StatsMembers,
        };
    }

    private sealed class VariableCollector : ScriptVisitor
    {
        /// <summary>
        /// Ordinal comparison keeps names case-sensitive: "rpi" and "RPI" are separate entries.
        /// </summary>
        public HashSet<string> Globals { get; } = new(StringComparer.Ordinal);
        public HashSet<string> RefMembers { get; } = new(StringComparer.Ordinal);
        public HashSet<string> StatsMembers { get; } = new(StringComparer.Ordinal);

        public override void Visit(ScriptVariableGlobal node)
        {
            Globals.Add(node.Name);
            base.Visit(node);
        }

        public override void Visit(ScriptMemberExpression node)
        {
            // Only a direct global.name access counts; for ref.a.b the inner ref.a is reached
            // through the target recursion and records "a".
            if (node.Target is ScriptVariableGlobal target && node.Member is ScriptVariable member)
            {
                switch (target.Name)
                {
                    case "ref": RefMembers.Add(member.Name); break;
                    case "stats": StatsMembers.Add(member.Name); break;
                }
            }
            // Only the target is visited, never the member, so property names such as GammaAngle
            // in ref.GammaAngle stay out of Globals; the target name itself ("ref", "stats") is
            // still recorded there.
            Visit(node.Target);
        }
    }
}
