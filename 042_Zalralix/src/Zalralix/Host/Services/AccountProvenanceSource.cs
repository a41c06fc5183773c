/*
 * Builds a ProvenancePerson from the account service's current user on every read of Current,
 * copying display name, subject and issuer.
 */
using Zalralix.Services;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Host.Services;

public sealed class AccountProvenanceSource : IProvenanceSource
{
    private readonly IUserAccountService _accounts;

    public AccountProvenanceSource(IUserAccountService accounts) => _accounts = accounts;

    /// <summary>
    /// <c>null</c> when nobody is signed in.
    /// </summary>
    public ProvenancePerson Current
    {
        get
        {
            var user = _accounts.CurrentUser;
            // A fresh object per read, so it always reflects whoever is signed in now.
            return user is null ? null : new ProvenancePerson(user.DisplayName, user.Subject, user.Issuer);
        }
    }
}
