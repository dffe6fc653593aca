namespace Syvanex.Autologon.Server.Endpoints;

// JSON bodies read by the /api/admin endpoints (AdminEndpoints).

/// <summary>PUT /agents/{id}/diagnostics.</summary>
public sealed record SetDiagnosticsRequest(bool Enable);

/// <summary>POST /license: the licence token to install.</summary>
public sealed record InstallLicenseRequest(string Token);

/// <summary>PUT /console-certificate: a PFX (+ password) or a PEM certificate/key pair (+ chain).</summary>
public sealed record InstallConsoleCertificateRequest(
    string? PfxBase64, string? Password, string? CertPem, string? KeyPem, string? ChainPem);

/// <summary>POST /agents/{id}/commands.</summary>
public sealed record QueueCommandRequest(string? Type, string? ParamsJson);

/// <summary>PUT /agents/{id}/schedule and /groups/{id}/schedule; null clears the schedule.</summary>
public sealed record SetScheduleRequest(string? ScheduleJson);

/// <summary>PUT /agents/{id}/credential. Type is "LocalAccount" or "ActiveDirectory".</summary>
public sealed record SetCredentialRequest(string Type, string Username, string? Domain, string Password);

/// <summary>POST /tokens: an enrollment token for a group; a null Expiry means two days.</summary>
public sealed record CreateTokenRequest(
    Guid GroupId, int CountCap, DateTimeOffset? Expiry, string? Description, bool RequireAdminApproval);

/// <summary>POST /groups.</summary>
public sealed record CreateGroupRequest(string Name, int PollIntervalSeconds, bool AutoLogon, bool AutoUnlock);
