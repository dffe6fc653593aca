using System.Collections.Concurrent;

namespace Syvanex.Autologon.Server.Services.Acme;

/// <summary>
/// In-memory store of HTTP-01 challenge answers, keyed by challenge token.
/// </summary>
public sealed class Http01ChallengeStore
{
    private readonly ConcurrentDictionary<string, string> _tokens = new(StringComparer.Ordinal);

    /// <summary>
    /// Adding a token that is already present overwrites its answer instead of throwing.
    /// </summary>
    public void Add(string token, string keyAuthorization) => _tokens[token] = keyAuthorization;
    /// <summary>
    /// Removing a token that is absent is a no-op.
    /// </summary>
    public void Remove(string token) => _tokens.TryRemove(token, out _);
    public bool TryGet(string token, out string keyAuthorization) => _tokens.TryGetValue(token, out keyAuthorization!);
}
