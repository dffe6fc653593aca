/*
 * Uses the injected system probe to check that a port is not listening and that a service name is
 * unused. The port check runs first, so when both fail only the port reason is returned.
 */
namespace Syvanex.Autologon.PgProvision;

public record ConflictResult(bool Ok, string? Reason);

public sealed class ConflictChecker
{
    private readonly ISystemProbe _probe;
    public ConflictChecker(ISystemProbe probe) => _probe = probe;

    public ConflictResult Check(int port, string serviceName)
    {
        if (_probe.IsPortListening(port))
            return new(false, $"port {port} is already in use; another process (perhaps an existing PostgreSQL) is listening on it.");
        if (_probe.ServiceExists(serviceName))
            return new(false, $"a service named '{serviceName}' already exists; refusing to overwrite it.");
        return new(true, null);
    }
}
