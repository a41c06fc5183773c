/*
 * Carries a formula parse failure's message and its line and column position.
 */
namespace Jalsavo.Vault.Formulas;

public record FormulaParseError(string Message, int Line, int Column);
