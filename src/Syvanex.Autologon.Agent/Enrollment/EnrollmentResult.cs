/*
 * Carries enrollment's outcome as one object: the persisted agent state, a client certificate and
 * the initial stored config, each required and set only at initialization.
 */
using System.Security.Cryptography.X509Certificates;
using Syvanex.Autologon.Agent.Store;

namespace Syvanex.Autologon.Agent.Enrollment;

public sealed class EnrollmentResult
{
    public required PersistedAgentState    State        { get; init; }
    public required X509Certificate2       ClientCert   { get; init; }
    public required StoredConfig           InitialStore { get; init; }
}
