using System.CodeDom.Compiler;
using System.Net.Sockets;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Services.Network
{
    /// <summary>
    /// A service for finding free ports.
    /// </summary>
    [GeneratedCode("AutomaticInterface", "")]
    public interface IFreePortService
    {
        /// <summary>
        /// Reserves free ports on the loopback interface.
        /// </summary>
        /// <param name="preferredPorts">The ports to prefer when reserving.</param>
        /// <returns>Returns the reservation of the ports.</returns>
        FreePortReservation ReserveLoopbackPorts(params int[] preferredPorts);
    }
}
