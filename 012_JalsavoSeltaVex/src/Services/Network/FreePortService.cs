/*
 * Picks one loopback TCP port per preferred port, in the given order. Each preferred port is tried
 * first, and if binding fails, port 0 is bound so the system assigns one. Every listener is
 * stopped when the method returns, so the chosen ports are free again afterwards and are not held
 * for the caller.
 */
using System.Net;
using System.Net.Sockets;
using AutomaticInterface;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Services.Network;

[GenerateAutomaticInterface]
public class FreePortService : IFreePortService
{
    public FreePortReservation ReserveLoopbackPorts(params int[] preferredPorts)
    {
        // all listeners stay open until every port is chosen, so no two selections share a port
        var listeners = new List<TcpListener>();
        try
        {
            var selections = new List<FreePortSelection>();
            foreach (var preferredPort in preferredPorts)
            {
                string? conflict = null;
                // A conflict set by the preferred attempt is kept when the fallback succeeds. For
                // example, if 5000 is busy, the result has Port 49731 and conflict "Port 5000: …".
                var listener = TryListen(preferredPort, ref conflict) ?? TryListen(0, ref conflict);
                // Listeners bound so far are still stopped by the finally, and no partial list of
                // ports is returned.
                if (listener == null)
                    return new FreePortReservation { Success = false, FailureDetails = conflict };

                listeners.Add(listener);
                selections.Add(new FreePortSelection(preferredPort, ((IPEndPoint)listener.LocalEndpoint).Port, conflict));
            }
            return new FreePortReservation { Success = true, Ports = selections };
        }
        finally
        {
            foreach (var listener in listeners)
                listener.Stop();
        }
    }

    private static TcpListener? TryListen(int port, ref string? conflict)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return listener;
        }
        catch (SocketException ex)
        {
            listener.Stop();
            RLog.Debug("Loopback port {Port} unavailable: {Error}", port, ex.SocketErrorCode);
            // For port 0, the message is appended after the preferred port's message, so a failure
            // reports both.
            conflict = port == 0 ? conflict + " " + ex.Message : $"Port {port}: {ex.Message}";
            return null;
        }
    }
}
