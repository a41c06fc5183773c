namespace Jalsavo.SeltaVex.Helpers
{
    /// <summary>
    /// String operations.
    /// </summary>
    public enum ExpressionStringOperations
    {
        /// <summary>
        /// Less than.
        /// </summary>
        LessThan,
        /// <summary>
        /// Less than or equal to.
        /// </summary>
        LessThanOrEqual,
        /// <summary>
        /// Equals.
        /// </summary>
        Equals,
        /// <summary>
        /// Not equals.
        /// </summary>
        NotEquals,
        /// <summary>
        /// Greater than or equal to.
        /// </summary>
        GreaterThanOrEqual,
        /// <summary>
        /// Greater than.
        /// </summary>
        GreaterThan,
        /// <summary>
        /// Starts with.
        /// </summary>
        StartsWith,
        /// <summary>
        /// Does not start with.
        /// </summary>
        NotStartsWith,
        /// <summary>
        /// Ends with.
        /// </summary>
        EndsWith,
        /// <summary>
        /// Does not end with.
        /// </summary>
        NotEndsWith,
        /// <summary>
        /// Contains.
        /// </summary>
        Contains,
        /// <summary>
        /// Does not contain.
        /// </summary>
        NotContains
    }
}
