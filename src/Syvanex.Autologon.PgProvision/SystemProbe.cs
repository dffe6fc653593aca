/*
 * Answers the conflict checks from live machine state: whether any active TCP listener uses a
 * port, and whether a service name exists, ignoring case.
 */
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace Syvanex.Autologon.PgProvision;

public sealed class SystemProbe : ISystemProbe
{
    public bool IsPortListening(int port)
        => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);

    public bool ServiceExists(string name)
        => ServiceController.GetServices().Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));
}
