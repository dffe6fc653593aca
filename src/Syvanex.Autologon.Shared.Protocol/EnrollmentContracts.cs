/*
 * Agent enrollment exchange: the agent sends an install token and CSR, and gets back its id,
 * client and CA certificates, and optional starting config.
 */
namespace Syvanex.Autologon.Shared.Protocol;

public class EnrollmentRequest
{
    public string InstallToken { get; set; } = "";
    public string? ClaimedMachineSid { get; set; }
    public string CsrPem { get; set; } = "";
    public string AgentHostname { get; set; } = "";
}

public class EnrollmentResponse
{
    public Guid AgentId { get; set; }
    public string ClientCertPem { get; set; } = "";
    public string CaCertPem { get; set; } = "";
    public ConfigBody? InitialConfig { get; set; }
    public int PollIntervalSeconds { get; set; } = 60;
}
