// Stand-in for the Certes library's ACME resource objects (Certes.Acme.Resource): the JSON bodies of
// RFC 8555 §7.1 order, authorization and challenge objects, and the RFC 7807 problem document.
using System.Text.Json.Serialization;

namespace Certes.Acme.Resource;

/// <summary>RFC 8555 §7.1.3 order object.</summary>
public sealed class Order
{
    [JsonPropertyName("status")] public OrderStatus? Status { get; set; }
    [JsonPropertyName("identifiers")] public IList<Identifier>? Identifiers { get; set; }
    [JsonPropertyName("authorizations")] public IList<Uri>? Authorizations { get; set; }
    [JsonPropertyName("finalize")] public Uri? Finalize { get; set; }
    [JsonPropertyName("certificate")] public Uri? Certificate { get; set; }
}

/// <summary>RFC 8555 §7.1.6 order states.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<OrderStatus>))]
public enum OrderStatus
{
    [JsonStringEnumMemberName("pending")] Pending,
    [JsonStringEnumMemberName("ready")] Ready,
    [JsonStringEnumMemberName("processing")] Processing,
    [JsonStringEnumMemberName("valid")] Valid,
    [JsonStringEnumMemberName("invalid")] Invalid,
}

/// <summary>RFC 8555 §7.1.4 authorization object.</summary>
public sealed class Authorization
{
    [JsonPropertyName("identifier")] public Identifier Identifier { get; set; } = new();
    [JsonPropertyName("status")] public AuthorizationStatus? Status { get; set; }
    [JsonPropertyName("challenges")] public IList<Challenge>? Challenges { get; set; }
}

/// <summary>RFC 8555 §7.1.6 authorization states.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AuthorizationStatus>))]
public enum AuthorizationStatus
{
    [JsonStringEnumMemberName("pending")] Pending,
    [JsonStringEnumMemberName("valid")] Valid,
    [JsonStringEnumMemberName("invalid")] Invalid,
    [JsonStringEnumMemberName("deactivated")] Deactivated,
    [JsonStringEnumMemberName("expired")] Expired,
    [JsonStringEnumMemberName("revoked")] Revoked,
}

/// <summary>RFC 8555 §7.1.5 challenge object.</summary>
public sealed class Challenge
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("url")] public Uri? Url { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("error")] public AcmeError? Error { get; set; }
}

/// <summary>RFC 8555 §9.7.7 identifier.</summary>
public sealed class Identifier
{
    [JsonPropertyName("type")] public string Type { get; set; } = "dns";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
}

/// <summary>RFC 7807 problem document as RFC 8555 §6.7 uses it.</summary>
public sealed class AcmeError
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}
