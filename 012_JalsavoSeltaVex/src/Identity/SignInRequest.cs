namespace Jalsavo.SeltaVex.Identity
{
    /// <summary>
    /// SignInRequest
    /// </summary>
    public sealed record SignInRequest
    {
        /// <summary>
        /// The email address or phone number of the user.
        /// </summary>
        public string? LoginHint { get; init; }

        /// <summary>
        /// Indicates whether to create a new account if one doesn't exist.
        /// </summary>
        public bool CreateAccount { get; init; }
    }
}
