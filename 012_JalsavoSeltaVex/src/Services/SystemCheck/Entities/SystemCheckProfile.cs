namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// Selects checks from a registry by tags and gives per-check options.
    /// </summary>
    public class SystemCheckProfile
    {
        /// <summary>
        /// Tags a check must all carry to be selected; empty selects every check.
        /// </summary>
        public IReadOnlyList<string> RequiredTags { get; set; } = [];

        /// <summary>
        /// Options replacing a check type's own.
        /// </summary>
        public Dictionary<Type, SystemCheckOptions> Overrides { get; set; } = [];
    }
}
