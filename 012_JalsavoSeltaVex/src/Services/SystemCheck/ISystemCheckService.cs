using System.CodeDom.Compiler;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;
using ISystemCheck = Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ISystemCheck;

namespace Jalsavo.SeltaVex.Services.SystemCheck
{
    /// <summary>
    /// System Check Service for executing a suite of system checks in a <see cref="SystemCheckRun"/>.
    /// </summary>
    [GeneratedCode("AutomaticInterface", "")]
    public interface ISystemCheckService
    {
        /// <summary>
        /// Returns a spawned <see cref="SystemCheckRun"/> containing the given <paramref name="checkTypes"/> checks defined in the parameters.
        /// </summary>
        /// <param name="checkTypes">An enumeration of all system check types to add to the <see cref="SystemCheckRun"/>.</param>
        /// <returns>Returns the spawned <see cref="SystemCheckRun"/> containing the checks.</returns>
        SystemCheckRun SpawnSystemCheckRun(params Type[] checkTypes);
        
        /// <summary>
        /// Adds checks to the specified <see cref="SystemCheckRun"/>.
        /// </summary>
        /// <param name="checkRun">The system check run to add the checks to.</param>
        /// <param name="checkTypes">An enumeration of all system check types to add to the <see cref="SystemCheckRun"/>.</param>
        void AddChecks(SystemCheckRun checkRun, params Type[] checkTypes);

        /// <summary>
        /// Adds a <paramref name="checkType"/> check to the specified <paramref name="checkRun"/>.
        /// </summary>
        /// <param name="checkRun">The system check run to add the checks to.</param>
        /// <param name="checkType">The system check type to add to the <see cref="SystemCheckRun"/>.</param>
        /// <param name="options">The system check options.</param>
        /// <param name="localizedName">The system check localized name.</param>
        /// <returns>Returns the added check instance.</returns>
        ISystemCheck AddCheck(SystemCheckRun checkRun, Type checkType, SystemCheckOptions? options = null, string? localizedName = null);

        /// <summary>
        /// Based on the specified <see cref="SystemCheckProfile"/>, finds the check classes from the specified <paramref name="registry"/> of classes and spawns a <see cref="SystemCheckRun"/> for running.
        /// </summary>
        /// <param name="profile">The profile to spawn from.</param>
        /// <param name="registry">The registry to search for supported system check classes.</param>
        /// <returns>Returns a spawned run from the profile.</returns>
        SystemCheckRun SpawnFromProfile(SystemCheckProfile profile, IEnumerable<Type> registry);

        /// <summary>
        /// Runs all the checks that have been added to the given <paramref name="checkRun"/>.
        /// </summary>
        /// <param name="checkRun">The check run to execute.</param>
        /// <param name="onCheckUpdated">Executes when a check has been completed.</param>
        /// <returns>Returns whether the overall status of the run was successful: no failures allowed.</returns>
        Task<bool> RunChecks(SystemCheckRun checkRun, Action<SystemCheckResult>? onCheckUpdated = null);
    }
}
