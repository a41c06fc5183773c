namespace Jalsavo.SeltaVex.Identity;

/// <summary>An OIDC failure carrying its OAuth error code (e.g. <c>invalid_grant</c>, <c>browser_timeout</c>).</summary>
public sealed class OidcException : Exception
{
    public OidcException(string error, string? description)
        : base(description is null ? error : error + ": " + description)
    {
        Error = error;
        Description = description;
    }

    public string Error { get; }

    public string? Description { get; }

    /// <summary>True when the provider rejected the grant (expired or revoked refresh token).</summary>
    public bool IsInvalidGrant => Error == "invalid_grant";
}
