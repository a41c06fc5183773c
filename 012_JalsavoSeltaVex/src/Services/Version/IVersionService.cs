using System.CodeDom.Compiler;

namespace Jalsavo.SeltaVex.Services.Version
{
    /// <summary>
    /// Service for returning the assembly version.
    /// </summary>
    [GeneratedCode("AutomaticInterface", "")]
    public interface IVersionService
    {
        /// <summary>
        /// Returns the current assembly version.
        /// </summary>
        /// <returns>Returns the current assembly version.</returns>
        string GetCurrentVersion();
    }
}
