using Syvanex.Autologon.Server.Data.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// The configured <see cref="AcmeSettings"/> together with the decrypted DNS provider secret.
/// </summary>
public sealed record DnsProviderConfig(AcmeSettings Settings, string? Secret);
