/*
 * Lets a numeric-looking string flow through Scriban expressions as a value that keeps its exact
 * source text but compares numerically against real numbers. Wrap turns a parsable string into a
 * NumericText and Unwrap turns it back. Scriban then calls TryEvaluate for binary operators and
 * TryConvertTo when it needs a specific type.
 */
using System;
using System.Globalization;
using Scriban;
using Scriban.Parsing;
using Scriban.Syntax;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// Preserves scalar source text while treating it numerically in an expression.
/// </summary>
internal sealed class NumericText : IScriptCustomBinaryOperation, IScriptConvertibleTo
{
    public NumericText(string text, double number)
    {
        Text = text;
        Number = number;
    }

    public string Text { get; }

    public double Number { get; }

    /// <summary>
    /// Parsing ignores surrounding whitespace, but Text keeps the untrimmed string, so " 1e3 "
    /// carries Number 1000 and still prints unchanged. NaN and infinities are rejected and stay
    /// plain strings, as does every non-string value.
    /// </summary>
    public static object Wrap(object value)
        => value is string text
            && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && double.IsFinite(number)
                ? new NumericText(text, number)
                : value;

    public static object Unwrap(object value) => value is NumericText numeric ? numeric.Text : value;

    public bool TryEvaluate(
        TemplateContext context,
        SourceSpan span,
        ScriptBinaryOperator op,
        SourceSpan leftSpan,
        object leftValue,
        SourceSpan rightSpan,
        object rightValue,
        out object result)
    {
        // Numeric comparison applies only when both sides yield a number and at least one side is
        // not NumericText. So "10" against 9 compares as greater, while two wrapped strings fall
        // through and compare as text.
        if (IsComparison(op)
            && NumberOf(leftValue) is { } left
            && NumberOf(rightValue) is { } right
            && (leftValue is not NumericText || rightValue is not NumericText))
        {
            result = Compare(op, left, right);
            return true;
        }

        // Every other case, including arithmetic, unwraps both sides to their text and hands them
        // to Scriban's own evaluation, so this method always reports success.
        result = ScriptBinaryExpression.Evaluate(
            context,
            span,
            op,
            leftSpan,
            Unwrap(leftValue),
            rightSpan,
            Unwrap(rightValue));
        return true;
    }

    public bool TryConvertTo(
        TemplateContext context,
        SourceSpan span,
        Type type,
        out object value)
    {
        if (type == typeof(string) || type == typeof(object))
        {
            value = Text;
            return true;
        }

        if (type == typeof(double))
        {
            value = Number;
            return true;
        }

        if (type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long))
        {
            // The integral targets round to nearest with ties to even, so 2.5 becomes 2, and a
            // value outside the target range throws.
            value = Convert.ChangeType(Number, type, CultureInfo.InvariantCulture);
            return true;
        }

        value = null;
        return false;
    }

    public override string ToString() => Text;

    private static bool IsComparison(ScriptBinaryOperator op)
        => op is ScriptBinaryOperator.CompareEqual
            or ScriptBinaryOperator.CompareNotEqual
            or ScriptBinaryOperator.CompareLess
            or ScriptBinaryOperator.CompareLessOrEqual
            or ScriptBinaryOperator.CompareGreater
            or ScriptBinaryOperator.CompareGreaterOrEqual;

    /// <summary>
    /// Strings and other non-numeric values give null, which sends the comparison down the text
    /// path.
    /// </summary>
    private static double? NumberOf(object value)
        => value is NumericText numeric
            ? numeric.Number
            : value is System.Numerics.BigInteger big
                ? (double)big
                : value is double or float or decimal or int or long or short or byte or uint or ulong or ushort or sbyte
                    ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
                    : null;

    private static bool Compare(ScriptBinaryOperator op, double left, double right)
        => op switch
        {
            ScriptBinaryOperator.CompareEqual => left == right,
            ScriptBinaryOperator.CompareNotEqual => left != right,
            ScriptBinaryOperator.CompareLess => left < right,
            ScriptBinaryOperator.CompareLessOrEqual => left <= right,
            ScriptBinaryOperator.CompareGreater => left > right,
            _ => left >= right
        };
}
