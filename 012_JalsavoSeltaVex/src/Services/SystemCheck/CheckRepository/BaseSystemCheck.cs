using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository
{
    /// <summary>
    /// The base of the built-in checks.
    /// </summary>
    public abstract class BaseSystemCheck : ISystemCheck
    {
        /// <summary>
        /// The symbol that starts a passed detail line.
        /// </summary>
        protected const string PassedSymbol = Constants.PassedSymbol;

        public virtual int Identifier => 0;

        public abstract string Name { get; }

        private string? localizedName;

        /// <summary>
        /// The localized caption; the <see cref="Name"/> until one is set.
        /// </summary>
        public string? LocalizedName
        {
            get => localizedName ?? Name;
            set => localizedName = value;
        }

        public SystemCheckOptions? Options { get; set; }

        public virtual IReadOnlyList<string> Tags { get; } = [];

        public virtual int DisplayPriority => 0;

        public virtual IProgress<CheckProgress>? Progress { get; set; }

        public virtual TimeSpan Timeout => SystemCheckDefaults.RunTimeout;

        public abstract Task<bool> Initialize();

        public abstract Task<(SystemCheckStatus, string?)> Run();
    }
}
