/*
 * Carries SSO provider settings as one immutable record, and defines an exception type that
 * reports rejected settings by message alone.
 */
using Syvanex.Autologon.Server.Data.Models;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// Positional record, so value equality compares every parameter, including ClientSecret; Id and
/// DefaultRole are nullable.
/// </summary>
public sealed record SsoProviderInput(
    Guid? Id,
    SsoProvider Provider,
    string DisplayName,
    string Authority,
    string MetadataAddress,
    string ClientId,
    string ClientSecret,
    bool ClearClientSecret,
    string Scopes,
    string CallbackPath,
    string SignedOutCallbackPath,
    string AcrValues,
    bool RequireMfa,
    bool UserLifecycleEnabled,
    int DisableAfterInactiveDays,
    int DeleteAfterDisabledDays,
    string UpnClaim,
    string EmailClaim,
    string DisplayNameClaim,
    string GroupsClaim,
    AdminRole? DefaultRole);

/// <summary>
/// The primary constructor passes the message straight to Exception and adds no other members.
/// </summary>
public sealed class SsoProviderValidationException(string message) : Exception(message);
