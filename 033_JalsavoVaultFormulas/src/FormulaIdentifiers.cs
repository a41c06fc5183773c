using Scriban;
using Scriban.Parsing;
using Scriban.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// Rewrites the metric references in a formula between the two names a reference can take
/// (<see cref="MetricAliasMap"/>): a metric id for persistence, a short alias for display.
///
/// The References are found with the scriban parser rather than a regex, so the engine's own
/// notion of where an identifier starts and ends is authoritative. Only references that
/// resolve to a known metric are touched - anything else (off-grammar input, parameter names,
/// aggregate names) is returned byte for byte.
///
/// The rewrite is text-based rather than a re-print of the parsed tree.
/// </summary>
public static class FormulaIdentifiers
{
    /// <summary>Short names (or mixed text) -> metric ids, for persistence.</summary>
    public static string ToStored(string formula, MetricAliasMap aliases) =>
        Rewrite(formula, aliases, MetricAliasMap.StoredName);

    /// <summary>Metric ids -> short names, for display.</summary>
    public static string ToDisplay(string formula, MetricAliasMap aliases) =>
        Rewrite(formula, aliases, aliases.GetAlias);

    private static string Rewrite(string formula, MetricAliasMap aliases, Func<string, string?> nameFor)
    {
        if (string.IsNullOrWhiteSpace(formula))
        {
            return formula;
        }

        // Parsed in script-only mode, so the whole formula is an expression, with no template text
        // around it.
        Template template = Template.Parse(formula, lexerOptions: new LexerOptions { Mode = ScriptMode.ScriptOnly });
        // Unparseable input is returned unchanged rather than partly rewritten.
        if (template.HasErrors)
        {
            return formula;
        }

        ReferenceCollector collector = new();
        collector.Visit(template.Page);

        List<(int Start, int Length, string Replacement)> replacements = [];
        foreach ((string name, int start) in collector.References)
        {
            // Reserved names such as ref and stats are never rewritten, even if an alias matches
            // them.
            if (MetricAliasMap.ReservedNames.Contains(name))
            {
                continue;
            }

            string? metricId = aliases.ResolveMetricId(name);
            // The reported offset must point at exactly the same text in the formula; otherwise
            // the reference is skipped so no wrong span is replaced.
            if (metricId is null || start < 0 || start + name.Length > formula.Length
                || string.CompareOrdinal(formula, start, name, 0, name.Length) != 0)
            {
                continue;
            }

            string? preferred = nameFor(metricId);
            // Unchanged names add no replacement, so a formula already in the target form comes
            // back as the same string.
            if (preferred is not null && preferred != name)
            {
                replacements.Add((start, name.Length, preferred));
            }
        }

        if (replacements.Count == 0)
        {
            return formula;
        }

        // Right-to-left so an earlier replacement cannot shift the offsets of a later one.
        StringBuilder sb = new(formula);
        // Order by descending start so each edit lies to the right of all later ones; e.g.
        // replacing at offsets 10 and 2, offset 10 goes first.
        foreach ((int start, int length, string replacement) in replacements.OrderByDescending(replacement => replacement.Start))
        {
            sb.Remove(start, length).Insert(start, replacement);
        }

        return sb.ToString();
    }

    private sealed class ReferenceCollector : ScriptVisitor
    {
        public List<(string Name, int Start)> References { get; } = [];

        public override void Visit(ScriptVariableGlobal node)
        {
            References.Add((node.Name, node.Span.Start.Offset));
            base.Visit(node);
        }

        public override void Visit(ScriptMemberExpression node)
        {
            // The Member of ref.* / stats.* is a real identifier in its own right (and is never
            // itself a ScriptVariableGlobal), so it has to be recorded here. It is rewritten
            // through the same aliases as any bare reference.
            if (node.Target is ScriptVariableGlobal { Name: "ref" or "stats" }
                && node.Member is { } member)
            {
                // Only the member name is recorded; the ref or stats target is still visited below
                // and reaches the reserved-name check.
                References.Add((member.Name, member.Span.Start.Offset));
            }

            // Only the target is visited, not the member, so a member of any other target is never
            // collected as a reference.
            Visit(node.Target);
        }
    }
}
