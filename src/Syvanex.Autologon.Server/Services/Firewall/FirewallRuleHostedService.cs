using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Syvanex.Autologon.Server.Services.Firewall;

/// <summary>
/// Reconciles the server's Windows Firewall rules on every start. A failure is
/// logged and startup continues.
/// </summary>
public sealed class FirewallRuleHostedService : IHostedService
{
    private readonly IConfiguration                      _config;
    private readonly ServerSettingsService               _serverSettings;
    private readonly FirewallRuleManager                 _manager;
    private readonly ILogger<FirewallRuleHostedService>  _log;

    public FirewallRuleHostedService(
        IConfiguration config,
        ServerSettingsService serverSettings,
        FirewallRuleManager manager,
        ILogger<FirewallRuleHostedService> log)
    {
        _config         = config;
        _serverSettings = serverSettings;
        _manager        = manager;
        _log            = log;
    }

    /// <summary>
    /// Runs the reconciliation on the thread pool and returns that task, so the
    /// host waits for it to finish.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Both the port lookup and the reconciliation sit inside the try, so a bad setting is
            // logged like any other failure and does not stop startup.
            try   { _manager.Reconcile(EffectivePorts(_config, _serverSettings.Snapshot),
                                       _config.GetValue("Firewall:ManageRules", true)); }
            catch (Exception ex) { _log.LogWarning(ex, "Firewall rule reconciliation failed; continuing."); }
        }, CancellationToken.None);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The ports the endpoints use: agent and enrolment ports from configuration,
    /// the HTTPS port from Console:Port when set and from the server settings
    /// otherwise, and the HTTP port from the server settings.
    /// </summary>
    public static FirewallPorts EffectivePorts(IConfiguration config, ServerSettingsSnapshot s)
        => new(
            AgentPort:  config.GetValue("Agent:Port",       5300),
            EnrollPort: config.GetValue("Agent:EnrollPort", 5301),
            HttpsPort:  config.GetValue<int?>("Console:Port") ?? s.HttpsPort,
            HttpPort:   s.HttpPort);
}

/// <summary>The port set the firewall rules are written for.</summary>
public sealed record FirewallPorts(int AgentPort, int EnrollPort, int HttpsPort, int HttpPort);
