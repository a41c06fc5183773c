namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    /// <summary>Provenance person identity.</summary>
    public sealed record ProvenancePerson(string Name, string? Subject = null, string? Issuer = null)
    {
        /// <summary>Whether the person is authenticated.</summary>
        public bool IsVerified => Subject is not null;

        /// <summary>Lookup key for profile storage.</summary>
        public string? Key => Subject is null ? null : $"{Issuer}|{Subject}";
    }
}
