namespace Jalsavo.SeltaVex.Licensing
{
    /// <summary>
    /// Represents the current status of a token.
    /// </summary>
    public enum TokenStatus
    {
        /// <summary>
        /// The token hasn't been validated yet.
        /// </summary>
        Unknown,
        /// <summary>
        /// The token is valid and can be trusted.
        /// </summary>
        Valid,
        /// <summary>
        /// The token is invalid and does not follow the expected formatting.
        /// </summary>
        Invalid,
        /// <summary>
        /// The token does not have a valid signature and cannot be trusted.
        /// </summary>
        InvalidSignature,
        /// <summary>
        /// The token was invalid and cannot recognize the version. It cannot be trusted.
        /// </summary>
        InvalidTokenVersion,
        /// <summary>
        /// The token is using an invalid version, but too old to be compatible with this library version. It cannot be trusted.
        /// </summary>
        TooOldTokenVersion,
        /// <summary>
        /// The token is using an invalid version, but too new to be compatible with this library version. It cannot be trusted.
        /// </summary>
        TooNewTokenVersion,
        /// <summary>
        /// The token is valid, but has expired and cannot be trusted valid.
        /// </summary>
        Expired
    }
}
