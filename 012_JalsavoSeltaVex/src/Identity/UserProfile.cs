using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>
/// The authenticated user as exposed to the host application, built from the identity claims.
/// </summary>
public sealed record UserProfile
{
    /// <summary>
    /// The stable user identifier (<c>sub</c> claim).
    /// </summary>
    public required string Subject { get; init; }

    /// <summary>
    /// The OpenID Provider that issued the identity (<c>iss</c> claim).
    /// </summary>
    public string? Issuer { get; init; }

    /// <summary>
    /// The full display name (<c>name</c> claim), if present.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// The given (first) name (<c>given_name</c> claim), if present.
    /// </summary>
    public string? GivenName { get; init; }

    /// <summary>
    /// The family (last) name (<c>family_name</c> claim), if present.
    /// </summary>
    public string? FamilyName { get; init; }

    /// <summary>
    /// The email address (<c>email</c> claim), if present and verified is separate.
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// Indicates whether the identity provider verified the email address.
    /// </summary>
    public bool EmailVerified { get; init; }

    /// <summary>
    /// The realm the user signed in to (<c>realm</c> claim), if present.
    /// </summary>
    public string? Realm { get; init; }

    /// <summary>
    /// The user's groups (<c>groups</c> claim). Defaults to an empty list.
    /// </summary>
    public IReadOnlyList<string> Groups { get; init; } = [];

    /// <summary>
    /// Gets the name to show in the UI: the display name, else the email, else the subject.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email ?? Subject : Name;

    /// <summary>
    /// Gets a one- or two-letter avatar initialization based on the user's name, e.g. <c>JD</c>
    /// or <c>J</c>.
    /// </summary>
    public string Initials
    {
        get
        {
            // Both name parts must be non-blank for the two-letter form; otherwise a single letter
            // comes from DisplayName, so "Jane" with no family name gives "J".
            if (!string.IsNullOrWhiteSpace(GivenName) && !string.IsNullOrWhiteSpace(FamilyName))
            {
                return $"{char.ToUpperInvariant(GivenName![0])}{char.ToUpperInvariant(FamilyName![0])}";
            }

            // Trimming means a DisplayName that is only whitespace yields "?" instead of a blank
            // initial.
            var source = DisplayName.Trim();
            return source.Length == 0 ? "?" : char.ToUpperInvariant(source[0]).ToString();
        }
    }

    /// <summary>
    /// Builds a <see cref="UserProfile"/> from a set of claims. The <c>sub</c> claim is required;
    /// every other missing claim results in <see langword="null"/> or a default (empty string or list).
    /// </summary>
    /// <param name="claims">Claims, from the ID token, userinfo and/or access token.</param>
    /// <returns>The populated user profile.</returns>
    /// <exception cref="OidcException">The <c>sub</c> claim is missing.</exception>
    public static UserProfile FromClaims(IReadOnlyList<Claim> claims)
    {
        // When a claim type occurs more than once, only its first value is used here; Groups is
        // the one claim that reads every occurrence.
        string? Claim(string type) => claims.FirstOrDefault(claim => claim.Type == type)?.Value;

        // Realm is the only string claim not passed through NullIfEmpty, so an empty or whitespace
        // realm stays as it was sent.
        return new UserProfile
        {
            Subject = Claim("sub") ?? throw new OidcException("invalid_id_token", "Missing sub claim."),
            Issuer = NullIfEmpty(Claim("iss")),
            Name = NullIfEmpty(Claim("name")),
            GivenName = NullIfEmpty(Claim("given_name")),
            FamilyName = NullIfEmpty(Claim("family_name")),
            Email = NullIfEmpty(Claim("email")),
            EmailVerified = Claim("email_verified") is "true" or "1" or "True",
            Realm = Claim("realm"),
            Groups = ParseGroups(claims)
        };
    }

    /// <summary>
    /// Parses the <c>groups</c> claim, which the identity provider may emit in several shapes:
    /// a JSON array (of names or objects with a <c>name</c> property - possibly several claims of
    /// this type), a single JSON object with a <c>name</c> property, or a plain string.
    /// A value that is not valid JSON is treated as a plain group name.
    /// </summary>
    private static IReadOnlyList<string> ParseGroups(IReadOnlyList<Claim> claims)
    {
        var names = new List<string>();

        // Every claim of type "groups" is read, and their names go into one list in claim order
        // with duplicates kept.
        foreach (var claim in claims.Where(claim => claim.Type == "groups"))
        {
            try
            {
                // A bare string such as admins is not valid JSON and lands in the catch, while
                // "\"admins\"" parses as a JSON string; both add the name admins.
                using var document = JsonDocument.Parse(claim.Value);
                CollectGroupNames(document.RootElement, names);
            }
            catch (JsonException)
            {
                // Any value that fails to parse is kept verbatim, so a malformed JSON array is
                // added as one group name.
                names.Add(claim.Value);
            }
        }

        return names;
    }

    private static void CollectGroupNames(JsonElement element, List<string> names)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
                {
                    foreach (var item in element.EnumerateArray())
                    {
                        // Recursion means nested arrays are flattened, so [["a"],"b"] yields a and
                        // b.
                        CollectGroupNames(item, names);
                    }

                    break;
                }

            case JsonValueKind.Object:
                {
                    // Objects without a string "name" property are skipped silently; numbers,
                    // booleans and null are ignored by the switch as well.
                    if (element.TryGetProperty("name", out var nameElement) &&
                        nameElement.ValueKind == JsonValueKind.String)
                    {
                        names.Add(nameElement.GetString()!);
                    }

                    break;
                }

            case JsonValueKind.String:
                {
                    names.Add(element.GetString()!);
                    break;
                }
        }
    }

    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
